// Stand-in for Chilkat.Global (Chilkat .NET library, ChilkatDotNet4x), which is a paid, licensed
// library not available here. UnlockBundle is Chilkat's licence check: this stand-in holds no
// licence, so it always refuses, whatever code it is given.
using System;

namespace Chilkat
{
    public class Global : IDisposable
    {
        public string LastErrorText { get; private set; } = "";

        public bool UnlockBundle(string unlockCode)
        {
            LastErrorText = "UnlockBundle: this Chilkat stand-in has no licence and cannot be unlocked.";
            return false;
        }

        public void Dispose() { }
    }
}
