using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Core.Replay;
