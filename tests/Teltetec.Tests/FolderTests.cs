/*
 * Drives the page's folder callbacks as the core does: creating folders, listing them, changing to
 * one and deleting one under a fresh temporary root. A listing comes back as a handle, its members
 * are read one index at a time into a text buffer, and the handle is freed with DeleteHandle.
 */
using System;
using System.IO;
using Xunit;
using static Teltetec.MainPage;

namespace Teltetec.Tests
{
    public class FolderTests
    {
        private readonly IntPtr errbuf = Core.Buf();

        /// <summary>
        /// Reads indexes 0 to count-1. The tests ask for one more than the expected members, to
        /// check that an index past the end gives empty text.
        /// </summary>
        private static string[] Members(IntPtr list, int count)
        {
            IntPtr buffer = Core.Buf();
            string[] members = new string[count];
            for (int i = 0; i < count; i++)
            {
                Core.Callback<GetNextListMemberDelegate>()(list, i, buffer, Core.BufSize);
                members[i] = Core.Text(buffer);
            }

            return members;
        }

        [Fact]
        public void CreatesChangesToListsAndDeletesFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "teltetec-" + Guid.NewGuid());
            string first = Path.Combine(root, "first");
            string second = Path.Combine(root, "second");
            // The root does not exist yet, so a clean error text here means the callback also
            // creates missing parents. Only the text after the second call is checked.
            Core.Callback<DirectoryCreateDelegate>()(Core.Str(first), errbuf, Core.BufSize);
            Core.Callback<DirectoryCreateDelegate>()(Core.Str(second), errbuf, Core.BufSize);
            Assert.Equal("", Core.Text(errbuf));
            File.WriteAllText(Path.Combine(root, "page.html"), "");
            File.WriteAllText(Path.Combine(root, "notes.txt"), "");

            IntPtr folders = IntPtr.Zero;
            Core.Callback<CreateDirectoriesEnumerationDelegate>()(Core.Str(root), ref folders);
            string[] found = Members(folders, 3);
            // Only the two folder names are sorted, because the listing order is not fixed, and
            // the empty end marker stays last.
            Array.Sort(found, 0, 2);
            Assert.Equal(new[] { first, second, "" }, found);
            Core.Callback<DeleteHandleDelegate>()(folders);

            IntPtr files = IntPtr.Zero;
            // The pattern limits the listing to page.html, given with its full path, and leaves
            // notes.txt out.
            Core.Callback<CreateFilesEnumerationDelegate>()(Core.Str(root), Core.Str("*.html"), ref files);
            Assert.Equal(new[] { Path.Combine(root, "page.html"), "" }, Members(files, 2));
            Core.Callback<DeleteHandleDelegate>()(files);

            string before = Directory.GetCurrentDirectory();
            IntPtr current = Core.Buf();
            Core.Callback<DirectoryChangeDelegate>()(Core.Str(first), errbuf, Core.BufSize);
            Core.Callback<DirectoryGetCurrentDelegate>()(current, Core.BufSize);
            // The callback changes the process's current directory, so it is put back before any
            // assert can fail and leave other tests inside first.
            Directory.SetCurrentDirectory(before);
            Assert.Equal("", Core.Text(errbuf));
            Assert.Equal(first, Core.Text(current));

            Core.Callback<DirectoryDeleteDelegate>()(Core.Str(second), errbuf, Core.BufSize);
            Assert.Equal("", Core.Text(errbuf));
            Assert.False(Directory.Exists(second));
            Directory.Delete(root, true);
        }

        [Fact]
        public void ChangingToAMissingFolderReportsIt()
        {
            string missing = Path.Combine(Path.GetTempPath(), "teltetec-" + Guid.NewGuid());
            Core.Callback<DirectoryChangeDelegate>()(Core.Str(missing), errbuf, Core.BufSize);
            // For a missing folder the error is this exact text, not an exception's type name as
            // with files.
            Assert.Equal("Directory does not exist", Core.Text(errbuf));
        }
    }
}
