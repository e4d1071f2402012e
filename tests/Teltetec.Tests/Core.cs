using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using Teltetec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Teltetec.Tests
{
    // The native core's side: a MainPage registers its callbacks with Teltetec.dll as at start, and
    // the tests take them back from the core, to call them as the core does.
    internal static class Core
    {
        /// <summary>
        /// Length in characters of every text buffer handed to the page; the bytes are twice as
        /// many, since the text is UTF-16.
        /// </summary>
        public const int BufSize = 1024;

        [DllImport("Teltetec.dll")]
        private static extern IntPtr RegisteredDelegate(string name);

        static Core()
        {
            // Made without running its constructor, so no XAML loads; the private registration is
            // reached through reflection.
            var page = RuntimeHelpers.GetUninitializedObject(typeof(MainPage));
            typeof(MainPage).GetMethod("RegisterSharedReverseCallbacks", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(page, null);
        }

        public static T Callback<T>() where T : Delegate
        {
            // The core knows each callback by its delegate's type name less the Delegate suffix:
            // OpenToWriteDelegate is asked for as OpenToWrite.
            string name = typeof(T).Name.Substring(0, typeof(T).Name.Length - "Delegate".Length);
            IntPtr callback = RegisteredDelegate(name);
            // A zero pointer means nothing was registered under that name.
            Assert.NotEqual(IntPtr.Zero, callback);
            return Marshal.GetDelegateForFunctionPointer<T>(callback);
        }

        // A string as the core hands it over: UTF-16, freed when the test process ends.
        public static IntPtr Str(string s)
        {
            return Marshal.StringToHGlobalUni(s);
        }

        // A buffer of BufSize characters for the page to write into, and its text.
        public static IntPtr Buf()
        {
            return Marshal.AllocHGlobal(BufSize * 2);
        }

        public static string Text(IntPtr buffer)
        {
            return Marshal.PtrToStringUni(buffer);
        }

        // Slots for the ints that the page writes out, and their values.
        public static IntPtr[] Ints(int count)
        {
            IntPtr[] slots = new IntPtr[count];
            for (int i = 0; i < count; i++)
            {
                slots[i] = Marshal.AllocHGlobal(4);
            }

            return slots;
        }

        public static int[] Values(IntPtr[] slots)
        {
            return Array.ConvertAll(slots, slot => Marshal.ReadInt32(slot));
        }
    }
}
