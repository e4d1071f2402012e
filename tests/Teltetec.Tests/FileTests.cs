using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static Teltetec.MainPage;

namespace Teltetec.Tests
{
    public class FileTests
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "teltetec-" + Guid.NewGuid() + ".bin");

        [Fact]
        public void WritesReadsSeeksAndSizesAFile()
        {
            IntPtr handle = IntPtr.Zero;
            IntPtr errbuf = Core.Buf();
            byte[] content = Encoding.ASCII.GetBytes("hello, core");
            IntPtr native = Marshal.AllocHGlobal(content.Length);
            Marshal.Copy(content, 0, native, content.Length);

            Core.Callback<OpenToWriteDelegate>()(Core.Str(path), ref handle, errbuf, Core.BufSize);
            Assert.Equal("", Core.Text(errbuf));
            Assert.Equal(content.Length, Core.Callback<WriteBytesDelegate>()(handle, native, content.Length));
            Core.Callback<CloseWriteDelegate>()(handle);

            Assert.Equal(content.Length, Core.Callback<GetFileSizeDelegate>()(Core.Str(path), errbuf, Core.BufSize));

            Core.Callback<OpenToReadDelegate>()(Core.Str(path), ref handle, errbuf, Core.BufSize);
            Core.Callback<SetReadFilePosDelegate>()(handle, 7);
            Assert.Equal(7, Core.Callback<GetReadFilePosDelegate>()(handle));
            IntPtr read = Marshal.AllocHGlobal(64);
            Assert.Equal(4, Core.Callback<ReadBytesDelegate>()(handle, read, 64));
            Assert.Equal("core", Marshal.PtrToStringAnsi(read, 4));
            Core.Callback<CloseReadDelegate>()(handle);
            File.Delete(path);
        }
    }
}
