// Stand-ins for the phone OS's .NET bindings (Android and Java), which exist only on the phone.
namespace Android.Content
{
    /// <summary>The Android context; the app only keeps a reference to it.</summary>
    public class Context { }
}

namespace Java.IO
{
    /// <summary>Java's I/O exception, as the Android HTTP stack throws it.</summary>
    public class IOException : Exception
    {
        public IOException(string message) : base(message) { }
    }
}
