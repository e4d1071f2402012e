/*
 * Drives the page's file callbacks the way the native core does, each test on its own temporary
 * file. An open callback hands back a handle through a ref argument, and that handle is then
 * passed to the write, read, seek, position, flush and close callbacks. Errors come back as text
 * in an unmanaged buffer, and the tests expect empty text after a call that succeeds. xUnit makes
 * a new instance for each test, so each test gets a fresh path, and Dispose removes the file
 * afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static Teltetec.MainPage;

namespace Teltetec.Tests
{
    public class FileTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "teltetec-" + Guid.NewGuid() + ".bin");
        private readonly IntPtr errbuf = Core.Buf();

        public void Dispose()
        {
            File.Delete(path);
        }

        /// <summary>
        /// This is the core's byte data, one byte per character for this text, so the counts passed
        /// match the text lengths, such as 11 for "hello, core".
        /// </summary>
        private static IntPtr Native(string text)
        {
            return Marshal.StringToHGlobalAnsi(text);
        }

        [Fact]
        public void WritesReadsSeeksAndSizesAFile()
        {
            IntPtr handle = IntPtr.Zero;
            Core.Callback<OpenToWriteDelegate>()(Core.Str(path), ref handle, errbuf, Core.BufSize);
            Assert.Equal("", Core.Text(errbuf));
            Assert.Equal(11, Core.Callback<WriteBytesDelegate>()(handle, Native("hello, core"), 11));
            Core.Callback<CloseWriteDelegate>()(handle);

            Assert.Equal(11, Core.Callback<GetFileSizeDelegate>()(Core.Str(path), errbuf, Core.BufSize));

            Core.Callback<OpenToReadDelegate>()(Core.Str(path), ref handle, errbuf, Core.BufSize);
            // Seeking to 7 skips "hello, " and leaves the 4 bytes of "core". The read asks for up
            // to 64 bytes and returns the 4 that it got.
            Core.Callback<SetReadFilePosDelegate>()(handle, 7);
            Assert.Equal(7, Core.Callback<GetReadFilePosDelegate>()(handle));
            IntPtr read = Marshal.AllocHGlobal(64);
            Assert.Equal(4, Core.Callback<ReadBytesDelegate>()(handle, read, 64));
            Assert.Equal("core", Marshal.PtrToStringAnsi(read, 4));
            Core.Callback<CloseReadDelegate>()(handle);
        }

        [Fact]
        public void MovesTheWritePositionAndFlushes()
        {
            IntPtr handle = IntPtr.Zero;
            Core.Callback<OpenToWriteDelegate>()(Core.Str(path), ref handle, errbuf, Core.BufSize);
            Core.Callback<WriteBytesDelegate>()(handle, Native("abcdef"), 6);
            Assert.Equal(6, Core.Callback<GetWriteFilePosDelegate>()(handle));
            // Writing "XY" at position 2 replaces bytes rather than inserting them, so the length
            // stays 6 and the final text is abXYef.
            Core.Callback<SetWriteFilePosDelegate>()(handle, 2);
            Core.Callback<WriteBytesDelegate>()(handle, Native("XY"), 2);
            // The flush lets the on-disk length be checked while the handle is still open.
            Core.Callback<FlushFileDelegate>()(handle, errbuf, Core.BufSize);
            Assert.Equal("", Core.Text(errbuf));
            Assert.Equal(6, new FileInfo(path).Length);
            Core.Callback<CloseWriteDelegate>()(handle);
            Assert.Equal("abXYef", File.ReadAllText(path));
        }

        [Fact]
        public void GivesTheModificationTime()
        {
            File.WriteAllText(path, "x");
            // This sets a local last-write time, which the callback should give back as year,
            // month, day, hour and minute in five int slots.
            File.SetLastWriteTime(path, new DateTime(2021, 7, 9, 13, 45, 0));
            IntPtr[] parts = Core.Ints(5);
            Core.Callback<GetFileModTimeDelegate>()(Core.Str(path), parts[0], parts[1], parts[2], parts[3], parts[4],
                                                    errbuf, Core.BufSize);
            Assert.Equal("", Core.Text(errbuf));
            Assert.Equal(new[] { 2021, 7, 9, 13, 45 }, Core.Values(parts));
        }

        [Fact]
        public void MakesAReadOnlyFileWriteable()
        {
            File.WriteAllText(path, "x");
            File.SetAttributes(path, FileAttributes.ReadOnly);
            Core.Callback<EnsureFileWriteableDelegate>()(Core.Str(path));
            Assert.False(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
        }

        [Fact]
        public void OpeningAMissingFileToReadReportsTheError()
        {
            IntPtr handle = IntPtr.Zero;
            Core.Callback<OpenToReadDelegate>()(Core.Str(path), ref handle, errbuf, Core.BufSize);
            // A failed open writes the exception's type name into the error text and leaves the
            // handle at zero.
            Assert.Contains("FileNotFoundException", Core.Text(errbuf));
            Assert.Equal(IntPtr.Zero, handle);
        }
    }
}
