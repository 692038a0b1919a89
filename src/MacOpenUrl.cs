/*
 * Receives URL-open requests on macOS through the Objective-C runtime and passes them to the
 * launcher. Install builds an NSObject subclass at runtime and registers it with
 * NSAppleEventManager, so URL Apple Events reach Handle. HookDelegate swaps or adds
 * application:openURLs: on the Avalonia application delegate, so OpenUrls sees the same links.
 * Both paths complete the shared UrlArrived task, whose first result WaitForUrl returns, while
 * CurrentUrl reads the event being handled. Native calls go through objc_msgSend imports typed per
 * call shape, and every public entry point returns at once off macOS.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BriveLix;

internal static class MacOpenUrl
{
    private const uint Gurl = 0x4755524C; // GURL
    private const int KeyDirectObject = 0x2D2D2D2D; // ----

    /// <summary>
    /// Completes at most once, so the first URL from Handle or Notify wins and later URLs leave it
    /// unchanged. Continuations run asynchronously, so an awaiting caller does not resume inside
    /// the native callback that set the result.
    /// </summary>
    private static readonly TaskCompletionSource<string?> UrlArrived = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cached because Create allocates a named runtime class, and allocating the same class name
    /// twice in one process yields zero.
    /// </summary>
    private static Handler? _handler;
    private static Action<string>? _onUrl;
    private static bool _urlsHooked;
    /// <summary>
    /// Holds the delegate behind the function pointer given to the runtime, because that pointer
    /// stays callable only while the delegate is reachable.
    /// </summary>
    private static OpenUrlsDelegate? _openImp;
    /// <summary>
    /// Previous implementation of application:openURLs:, or zero when the method was added rather
    /// than replaced. OpenUrls calls it afterwards so the delegate's own handling still runs.
    /// </summary>
    private static nint _originalOpen;

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "class_addMethod")]
    private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

    /// <summary>
    /// objc_msgSend is imported once per argument and return shape, because each call must be made
    /// with the receiver method's exact signature.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendCount(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendInt(nint receiver, nint selector, nint arg);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern uint SendUInt(nint receiver, nint selector);

    /// <summary>
    /// Selector arguments in order: target object, callback selector, event class and event ID.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SetHandler(
        nint receiver,
        nint selector,
        nint target,
        nint callback,
        uint eventClass,
        uint eventId);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "dlopen")]
    private static extern nint dlopen(string path, int mode);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "object_getClass")]
    private static extern nint object_getClass(nint obj);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "class_getInstanceMethod")]
    private static extern nint class_getInstanceMethod(nint cls, nint name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "method_setImplementation")]
    private static extern nint method_setImplementation(nint method, nint imp);

    public static void Install(Action<string> onUrl)
    {
        if (!OperatingSystem.IsMacOS()) return;
        _onUrl = onUrl;
        try
        {
            EnsureAppKit();
            // A null result from Create skips registration through the null-conditional call, and
            // a later Install tries Create again. Register runs on every Install call.
            _handler ??= Handler.Create();
            _handler?.Register();
        }
        catch (Exception ex)
        {
            AppLog.Write("Could not install the Mac URL handler: " + ex.Message);
        }
    }

    /// <summary>
    /// Catches dalratra:// after Avalonia becomes the delegate. Replaces only
    /// application:openURLs:, so existing launcher code keeps working.
    /// </summary>
    public static void HookDelegate()
    {
        // _urlsHooked is set only after a successful add or swap, so a call made while the
        // delegate is still nil returns early and can be repeated later.
        if (!OperatingSystem.IsMacOS() || _urlsHooked) return;
        try
        {
            EnsureAppKit();
            var app = Send(Send(GetClass("NSApplication"), Sel("sharedApplication")), Sel("delegate"));
            if (app == nint.Zero) return;
            // The method is changed on the delegate's class, so every instance of that class is
            // affected.
            var cls = object_getClass(app);
            var sel = Sel("application:openURLs:");
            _openImp ??= OpenUrls;
            var imp = Marshal.GetFunctionPointerForDelegate(_openImp);
            var existing = class_getInstanceMethod(cls, sel);
            // With no existing implementation, one is added using the encoding for a void method
            // taking self, _cmd and two objects. _originalOpen stays zero, so there is nothing to
            // forward to.
            if (existing == nint.Zero)
            {
                if (!class_addMethod(cls, sel, imp, "v@:@@"))
                {
                    AppLog.Write("Could not add the macOS Play handler.");
                    return;
                }
            }
            else
            {
                // method_setImplementation returns the previous implementation, which OpenUrls
                // forwards to after its own pass.
                _originalOpen = method_setImplementation(existing, imp);
            }
            _urlsHooked = true;
            AppLog.Write("Ready to receive Play from the website.");
        }
        catch (Exception ex)
        {
            AppLog.Write("macOS Play handler failed: " + ex.Message);
        }
    }

    public static void Notify(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Blank URLs never complete the task, and TrySetResult ignores every URL after the first.
        UrlArrived.TrySetResult(url);
    }

    public static async Task<string?> WaitForUrl(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsMacOS()) return null;

        // Return the delivered URL if it lands before the timeout,
        // otherwise fall back to whatever NSAppleEventManager has.
        var t = await Task.WhenAny(UrlArrived.Task, Task.Delay(timeout, cancellationToken));
        // If the token is cancelled, the delay task wins WhenAny without throwing, so cancellation
        // also falls through to CurrentUrl.
        if (t == UrlArrived.Task) return await UrlArrived.Task;
        return CurrentUrl();
    }

    public static string? CurrentUrl()
    {
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            // A message sent to nil returns zero in Objective-C, so a missing current event
            // reaches UrlFromEvent as zero and yields null.
            return UrlFromEvent(Send(
                Send(GetClass("NSAppleEventManager"), Sel("sharedAppleEventManager")),
                Sel("currentAppleEvent")));
        }
        catch (Exception ex)
        {
            AppLog.Write("Could not read the Mac open URL: " + ex.Message);
            return null;
        }
    }

    private static string? UrlFromEvent(nint evt)
    {
        if (evt == nint.Zero) return null;
        // Both the event class and the event ID must equal the URL event constant; any other Apple
        // Event gives null.
        if (SendUInt(evt, Sel("eventClass")) != Gurl || SendUInt(evt, Sel("eventID")) != Gurl) return null;
        // Reads the direct-object parameter and converts its NSString value to a UTF-8 C string
        // before marshalling.
        var descriptor = SendInt(evt, Sel("paramDescriptorForKeyword:"), KeyDirectObject);
        var ns = Send(descriptor, Sel("stringValue"));
        var utf8 = Send(ns, Sel("UTF8String"));
        return utf8 == nint.Zero ? null : Marshal.PtrToStringUTF8(utf8);
    }

    private static void OpenUrls(nint self, nint cmd, nint app, nint urls)
    {
        try
        {
            // Walks the NSArray with count and objectAtIndex:, passing each NSURL's absoluteString
            // to Accept, which filters by scheme.
            var count = SendCount(urls, Sel("count"));
            for (nint i = 0; i < count; i++)
            {
                var item = SendInt(urls, Sel("objectAtIndex:"), i);
                var str = Send(item, Sel("absoluteString"));
                Accept(PtrToString(Send(str, Sel("UTF8String"))));
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("macOS Play link failed: " + ex.Message);
        }
        // Forwarding happens after the loop and outside the try, so the original delegate code
        // runs even when reading a URL threw.
        if (_originalOpen != nint.Zero)
        {
            Marshal.GetDelegateForFunctionPointer<OpenUrlsDelegate>(_originalOpen)(self, cmd, app, urls);
        }
    }

    private static void Accept(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!url.Contains("dalratra://", StringComparison.OrdinalIgnoreCase)
            && !url.Contains("bbclient://", StringComparison.OrdinalIgnoreCase)) return;
        AppLog.Write("macOS delivered the Play link.");
        // Queues the link for the launcher and also completes UrlArrived, so a pending WaitForUrl
        // returns it.
        LaunchRequests.Enqueue(url);
        Notify(url);
    }

    private static string? PtrToString(nint utf8) =>
        utf8 == nint.Zero ? null : Marshal.PtrToStringUTF8(utf8);

    private static void Handle(nint self, nint cmd, nint evt, nint reply)
    {
        // Unlike Accept, this path has no scheme check: any non-blank URL from the event goes to
        // the Install callback and then to UrlArrived.
        var url = UrlFromEvent(evt);
        if (!string.IsNullOrWhiteSpace(url))
        {
            _onUrl?.Invoke(url);
            UrlArrived.TrySetResult(url);
        }
    }

    private static void EnsureAppKit()
    {
        // Loads AppKit so objc_getClass can find NSApplication, then touches sharedApplication so
        // the application object exists before events or the delegate are queried.
        dlopen("/System/Library/Frameworks/AppKit.framework/AppKit", 0x1);
        Send(GetClass("NSApplication"), Sel("sharedApplication"));
    }

    private static nint GetClass(string name) => objc_getClass(name);
    private static nint Sel(string name) => sel_registerName(name);

    /// <summary>
    /// Runtime classes built here derive from NSObject and get no extra per-instance storage.
    /// </summary>
    private static nint Allocate(string name) =>
        objc_allocateClassPair(GetClass("NSObject"), name, 0);

    private static void RegisterClass(nint cls) => objc_registerClassPair(cls);

    private static bool AddMethod(nint cls, nint sel, nint imp, string types) =>
        class_addMethod(cls, sel, imp, types);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GetUrlDelegate(nint self, nint cmd, nint evt, nint reply);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void OpenUrlsDelegate(nint self, nint cmd, nint app, nint urls);

    private sealed class Handler
    {
        /// <summary>
        /// Static, so the delegate behind the registered method pointer is never collected.
        /// </summary>
        private static readonly GetUrlDelegate Imp = Handle;

        private readonly nint _instance;
        private Handler(nint instance) => _instance = instance;

        public static Handler? Create()
        {
            // Returns zero when a class with this name already exists, so a second Create in the
            // same process yields null.
            var cls = Allocate("DalratraMacUrlHandler");
            if (cls == nint.Zero) return null;

            var selector = Sel("handleGetURLEvent:withReplyEvent:");
            // Methods must be added before RegisterClass. The encoding matches
            // handleGetURLEvent:withReplyEvent:, which takes self, _cmd, the event and the reply
            // and returns nothing.
            if (!AddMethod(cls, selector, Marshal.GetFunctionPointerForDelegate(Imp), "v@:@@"))
                return null;
            RegisterClass(cls);

            // alloc then init produces the instance the event manager will target; a zero result
            // makes Create return null.
            var instance = Send(Send(cls, Sel("alloc")), Sel("init"));
            return instance == nint.Zero ? null : new Handler(instance);
        }

        public void Register()
        {
            var manager = Send(GetClass("NSAppleEventManager"), Sel("sharedAppleEventManager"));
            // Routes Apple Events whose class and ID both equal the URL constant to this
            // instance's handleGetURLEvent:withReplyEvent:, which the runtime dispatches to
            // Handle.
            SetHandler(
                manager,
                Sel("setEventHandler:andSelector:forEventClass:andEventID:"),
                _instance,
                Sel("handleGetURLEvent:withReplyEvent:"),
                Gurl,
                Gurl);
        }
    }
}
