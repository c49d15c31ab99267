using System.Buffers.Binary;
using System.Text.Json;
using Syrinor.Uploader.Core.Storage;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Syrinor.Uploader.Core.Replay;
