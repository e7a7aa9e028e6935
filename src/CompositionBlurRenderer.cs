/*
 * Draws a blurred view of whatever lies behind a desktop window using Windows.UI.Composition. The
 * constructor makes sure the calling thread has a dispatcher queue, creates a compositor and binds
 * a topmost target to the window handle. It then builds the visual tree: a clipped root holding a
 * sprite painted by a Gaussian effect brush over the backdrop, with a container for the edit
 * outline above it. The effect is described to the compositor through
 * CompositionEffectDescription, whose property values NativeEffectProperty boxes into WinRT
 * property values. The dispatcher queue is per thread and outlives each renderer until
 * ShutdownDispatcherQueue is called on that thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Forms;
using Windows.UI;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using Windows.System;
using Windows.Foundation;
using Windows.Graphics.Effects;
using Size = System.Drawing.Size;

namespace ScreenBlur
{
    /// <summary>
    /// Owns every composition object it creates, and the constructor's catch calls Dispose so a
    /// partly built renderer is torn down before the exception propagates.
    /// </summary>
    internal sealed class CompositionBlurRenderer : IDisposable
    {
        /// <summary>
        /// ThreadStatic, so each thread keeps its own controller, and all renderers built on one
        /// thread share it.
        /// </summary>
        [ThreadStatic]
        private static object dispatcherQueue;
        private Compositor compositor;
        private DesktopWindowTarget target;
        private ContainerVisual root;
        private SpriteVisual content;
        private ContainerVisual editChrome;
        private CompositionColorBrush borderBrush;
        private CompositionBackdropBrush backdrop;
        private CompositionEffectFactory gaussianFactory;
        private CompositionEffectBrush gaussian;
        private bool disposed;
        private Size size;
        private bool editing;
        /// <summary>
        /// Inset clip applied to root; its insets are never set here.
        /// </summary>
        private InsetClip clip;

        /// <summary>
        /// Layout must match the native struct, and EnsureDispatcherQueue fills Size with the
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            internal int Size;
            internal int ThreadType;
            internal int ApartmentType;
        }

        [DllImport("coremessaging.dll")]
        private static extern int CreateDispatcherQueueController(
            DispatcherQueueOptions options,
            [MarshalAs(UnmanagedType.IUnknown)] out object controller);

        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("29E691FA-4567-4DCA-B319-D0F207EB6807")]
        private interface ICompositorDesktopInterop
        {
            void CreateDesktopWindowTarget(
                IntPtr hwnd,
                [MarshalAs(UnmanagedType.Bool)] bool topmost,
                out IntPtr target);
        }

        internal CompositionBlurRenderer(IntPtr hwnd, Size clientSize)
        {
            try
            {
                // Creating a Compositor needs a dispatcher queue on the current thread, so this
                // runs first.
                EnsureDispatcherQueue();
                compositor = new Compositor();
                ICompositorDesktopInterop interop = (ICompositorDesktopInterop)(object)compositor;
                IntPtr unknown;
                interop.CreateDesktopWindowTarget(hwnd, true, out unknown);
                if (unknown == IntPtr.Zero)
                    throw new InvalidOperationException("Windows returned no composition target.");
                try
                {
                    // GetObjectForIUnknown takes its own reference, so the raw reference from
                    // CreateDesktopWindowTarget is released in finally whether or not wrapping
                    // succeeds.
                    target = (DesktopWindowTarget)Marshal.GetObjectForIUnknown(unknown);
                }
                finally
                {
                    Marshal.Release(unknown);
                }
                root = compositor.CreateContainerVisual();
                clip = compositor.CreateInsetClip();
                root.Clip = clip;
                content = compositor.CreateSpriteVisual();
                editChrome = compositor.CreateContainerVisual();
                // Content goes to the bottom and the chrome container to the top, so the outline
                // draws over the blur.
                root.Children.InsertAtBottom(content);
                root.Children.InsertAtTop(editChrome);
                target.Root = root;

                // The backdrop brush is bound to the effect's "Desktop" source parameter below.
                backdrop = compositor.CreateBackdropBrush();
                CompositionEffectSourceParameter sourceParameter =
                    new CompositionEffectSourceParameter("Desktop");
                // Listing "Blur.StandardDeviation" as animatable lets SetEffect change it through
                // Properties without a new brush; 6f is only the starting value, replaced by
                // SetEffect(Blur, 25).
                gaussianFactory = compositor.CreateEffectFactory(
                    CompositionEffectDescription.Gaussian("Blur", sourceParameter, 6f),
                    new[] { "Blur.StandardDeviation" });
                gaussian = gaussianFactory.CreateBrush();
                gaussian.SetSourceParameter("Desktop", backdrop);
                borderBrush = compositor.CreateColorBrush(Windows.UI.Color.FromArgb(255, 78, 199, 218));
                // Runs while editing is still false, so UpdateChrome only clears the empty
                // container.
                Resize(clientSize);
                SetEffect(BlurMode.Blur, 25);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        internal void SetEffect(BlurMode mode, int strength)
        {
            if (disposed)
                return;
            // Only Blur is handled here, and any other mode throws.
            if (mode != BlurMode.Blur)
                throw new ArgumentException("Pixelation uses the window capture renderer.", "mode");
            // Strength is clamped to 1..100 and mapped linearly to a deviation from 0.35 to 44.9;
            // for example, 25 gives 0.35 + 24 × 0.45 = 11.15.
            strength = Math.Max(1, Math.Min(100, strength));
            float radius = 0.35f + (float)(strength - 1) * 0.45f;
            gaussian.Properties.InsertScalar("Blur.StandardDeviation", radius);
            content.Brush = gaussian;
        }

        internal void Resize(Size clientSize)
        {
            if (disposed)
                return;
            size = clientSize;
            // Visual sizes are kept at least 1 so a zero or negative client size still gives valid
            // sizes, while size keeps the raw value for the chrome.
            root.Size = new Vector2(
                Math.Max(1, size.Width),
                Math.Max(1, size.Height));
            content.Size = new Vector2(
                Math.Max(1, size.Width),
                Math.Max(1, size.Height));
            UpdateChrome();
        }

        /// <summary>
        /// Does not check disposed itself, because UpdateChrome does.
        /// </summary>
        internal void SetEditing(bool value)
        {
            editing = value;
            UpdateChrome();
        }

        private void UpdateChrome()
        {
            if (disposed || editChrome == null || borderBrush == null)
                return;
            // Children are copied first so they can be disposed after RemoveAll detaches them, and
            // the chrome is rebuilt from scratch on every call.
            List<Visual> visuals = new List<Visual>();
            foreach (Visual child in editChrome.Children)
                visuals.Add(child);
            editChrome.Children.RemoveAll();
            foreach (Visual visual in visuals)
                visual.Dispose();
            if (!editing)
                return;

            // Draws 1-pixel edges on all four sides, plus a 4 × 4 square inside the bottom-right
            // corner only when the size is at least 80 × 40; for 200 × 100 the square sits at
            // (195, 95).
            const int edge = 1;
            const int handle = 4;
            AddEdge(0, 0, size.Width, edge);
            // Math.Max keeps offsets non-negative when the size is smaller than the edge.
            AddEdge(0, Math.Max(0, size.Height - edge), size.Width, edge);
            AddEdge(0, 0, edge, size.Height);
            AddEdge(Math.Max(0, size.Width - edge), 0, edge, size.Height);
            if (size.Width >= handle * 20 && size.Height >= handle * 10)
                AddEdge(
                    Math.Max(0, size.Width - handle - edge),
                    Math.Max(0, size.Height - handle - edge),
                    handle,
                    handle);
        }

        /// <summary>
        /// Every edge shares borderBrush, so removing visuals disposes only the visuals and leaves
        /// the brush in place.
        /// </summary>
        private void AddEdge(int x, int y, int width, int height)
        {
            SpriteVisual visual = compositor.CreateSpriteVisual();
            visual.Brush = borderBrush;
            visual.Offset = new Vector3(x, y, 0f);
            visual.Size = new Vector2(Math.Max(1, width), Math.Max(1, height));
            editChrome.Children.InsertAtTop(visual);
        }

        private static void EnsureDispatcherQueue()
        {
            // Once created, the controller is reused by later renderers on this thread.
            if (dispatcherQueue != null)
                return;
            DispatcherQueueOptions options = new DispatcherQueueOptions
            {
                Size = Marshal.SizeOf(typeof(DispatcherQueueOptions)),
                ThreadType = 2,
                ApartmentType = 2
            };
            // A failing HRESULT throws, and the null check covers a success code with no object.
            int result = CreateDispatcherQueueController(options, out dispatcherQueue);
            Marshal.ThrowExceptionForHR(result);
            if (dispatcherQueue == null)
                throw new InvalidOperationException(
                    "Windows returned no composition dispatcher.");
        }

        /// <summary>
        /// Returns null on success or when this thread has no queue, and otherwise returns message
        /// text instead of throwing. The field is cleared first, so a failed shutdown is not
        /// retried and the next renderer creates a new queue.
        /// </summary>
        internal static string ShutdownDispatcherQueue()
        {
            if (dispatcherQueue == null)
                return null;
            object controller = dispatcherQueue;
            dispatcherQueue = null;
            try
            {
                DispatcherQueueController native =
                    (DispatcherQueueController)controller;
                IAsyncAction operation = native.ShutdownQueueAsync();
                Stopwatch wait = Stopwatch.StartNew();
                // Polls instead of awaiting, pumping pending messages on this thread between 1 ms
                // sleeps, for at most 5000 ms.
                while (operation.Status == AsyncStatus.Started &&
                    wait.ElapsedMilliseconds < 5000)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(1);
                }
                // On timeout the operation is left open and only the message is returned.
                if (operation.Status == AsyncStatus.Started)
                    return "Windows composition queue shutdown did not finish within five seconds.";
                // GetResults rethrows a failure from the finished operation, and the catch below
                // turns it into text.
                operation.GetResults();
                operation.Close();
                return null;
            }
            catch (Exception exception)
            {
                return "Windows composition queue shutdown failed: " +
                    exception.Message;
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            // Set first so that repeated calls, SetEffect, Resize and UpdateChrome all become
            // no-ops.
            disposed = true;
            // Every field is null-checked because a failed constructor can leave later fields
            // unset, and the tree is detached from the window before anything is disposed.
            if (target != null)
                target.Root = null;
            if (content != null)
                content.Brush = null;
            if (root != null)
                root.Children.RemoveAll();
            if (editChrome != null)
            {
                List<Visual> visuals = new List<Visual>();
                foreach (Visual child in editChrome.Children)
                    visuals.Add(child);
                editChrome.Children.RemoveAll();
                foreach (Visual visual in visuals)
                    visual.Dispose();
            }
            // The effect brush goes before its factory and backdrop, the visuals before the clip,
            // and the compositor is disposed last.
            if (gaussian != null)
                gaussian.Dispose();
            if (gaussianFactory != null)
                gaussianFactory.Dispose();
            if (backdrop != null)
                backdrop.Dispose();
            if (borderBrush != null)
                borderBrush.Dispose();
            if (content != null)
                content.Dispose();
            if (editChrome != null)
                editChrome.Dispose();
            if (root != null)
                root.Dispose();
            if (clip != null)
                clip.Dispose();
            if (target != null)
                target.Dispose();
            if (compositor != null)
                compositor.Dispose();
        }
    }

    /// <summary>
    /// COM-visible so the compositor can query it for IGraphicsEffectD2D1Interop, and it describes
    /// one effect with one source and an ordered list of property values.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CompositionEffectDescription :
        IGraphicsEffect,
        IGraphicsEffectSource,
        IGraphicsEffectD2D1Interop
    {
        /// <summary>
        /// HRESULT returned for an out-of-range index or an unknown property name.
        /// </summary>
        private const int InvalidArgument = unchecked((int)0x80070057);
        /// <summary>
        /// Gaussian is passed "Blur" as the name, which prefixes "Blur.StandardDeviation" in the
        /// renderer's animatable property list.
        /// </summary>
        public string Name { get; set; }
        private readonly Guid effectId;
        private readonly object[] properties;
        private readonly string[] propertyNames;
        private readonly IGraphicsEffectSource source;

        private CompositionEffectDescription(
            Guid id,
            string name,
            IGraphicsEffectSource input,
            object[] values,
            string[] names)
        {
            effectId = id;
            Name = name;
            source = input;
            properties = values;
            propertyNames = names;
        }

        /// <summary>
        /// GetNamedPropertyMapping returns a position in names that is used as an index into
        /// values, so both arrays must stay in the same order.
        /// </summary>
        internal static CompositionEffectDescription Gaussian(
            string name,
            IGraphicsEffectSource source,
            float deviation)
        {
            return new CompositionEffectDescription(
                new Guid("1FEB6D69-2FE6-4AC9-8C58-1D7F93E7A6A5"),
                name,
                source,
                new object[] { deviation, (uint)1, (uint)1 },
                new[] { "StandardDeviation", "Optimization", "BorderMode" });
        }

        public int GetEffectId(out Guid id)
        {
            id = effectId;
            return 0;
        }

        public int GetPropertyCount(out uint count)
        {
            count = (uint)properties.Length;
            return 0;
        }

        public int GetSourceCount(out uint count)
        {
            count = 1;
            return 0;
        }

        /// <summary>
        /// Only index 0 is valid, since GetSourceCount reports one source.
        /// </summary>
        public int GetSource(uint index, out IGraphicsEffectSource value)
        {
            value = index == 0 ? source : null;
            return index == 0 ? 0 : InvalidArgument;
        }

        /// <summary>
        /// Returns a fresh reference from Box, and any exception is turned into an HRESULT instead
        /// of crossing the interop boundary.
        /// </summary>
        public int GetProperty(uint index, out IntPtr value)
        {
            value = IntPtr.Zero;
            if (index >= properties.Length)
                return InvalidArgument;
            try
            {
                value = NativeEffectProperty.Box(properties[index]);
                return 0;
            }
            catch (Exception error)
            {
                return Marshal.GetHRForException(error);
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive match, so "StandardDeviation" maps to index 0; mapping stays 1
        /// even when the lookup fails.
        /// </summary>
        public int GetNamedPropertyMapping(string name, out uint index, out uint mapping)
        {
            mapping = 1; // Direct mapping: the ordered property values above.
            for (int i = 0; i < propertyNames.Length; ++i)
            {
                if (!string.Equals(name, propertyNames[i], StringComparison.Ordinal))
                    continue;
                index = (uint)i;
                return 0;
            }
            index = 0;
            return InvalidArgument;
        }
    }

    internal static class NativeEffectProperty
    {
        private static readonly Guid PropertyValueId =
            new Guid("4BD682DD-7554-40E9-9A9B-82654EDE7E62");
        /// <summary>
        /// The activation factory is fetched once, when the type is first used.
        /// </summary>
        private static readonly IPropertyValueStatics Factory =
            (IPropertyValueStatics)(object)WindowsRuntimeMarshal.GetActivationFactory(
                typeof(Windows.Foundation.PropertyValue));

        /// <summary>
        /// Declaration order defines the vtable slots, so the methods above CreateUInt32 and
        /// CreateSingle must stay in place for those two calls to reach the right entries.
        /// </summary>
        [ComImport, Guid("629BDBC8-D932-4FF4-96B9-8D96C5C1E858"),
         InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
        private interface IPropertyValueStatics
        {
            void CreateEmpty(out IntPtr value);
            void CreateUInt8(byte value, out IntPtr result);
            void CreateInt16(short value, out IntPtr result);
            void CreateUInt16(ushort value, out IntPtr result);
            void CreateInt32(int value, out IntPtr result);
            void CreateUInt32(uint value, out IntPtr result);
            void CreateInt64(long value, out IntPtr result);
            void CreateUInt64(ulong value, out IntPtr result);
            void CreateSingle(float value, out IntPtr result);
        }

        /// <summary>
        /// Only float and uint are accepted, and the caller owns the returned pointer.
        /// </summary>
        internal static IntPtr Box(object value)
        {
            IntPtr inspectable;
            if (value is float)
                Factory.CreateSingle((float)value, out inspectable);
            else if (value is uint)
                Factory.CreateUInt32((uint)value, out inspectable);
            else
                throw new ArgumentException("Unsupported native effect property type.", "value");
            try
            {
                IntPtr interfacePointer;
                // Copied to a local because a static readonly field cannot be passed by ref;
                // QueryInterface adds the caller's reference, and the factory's reference is
                // released in finally.
                Guid poolIid = PropertyValueId;
                Marshal.ThrowExceptionForHR(
                    Marshal.QueryInterface(inspectable, ref poolIid, out interfacePointer));
                return interfacePointer;
            }
            finally
            {
                Marshal.Release(inspectable);
            }
        }
    }
}
