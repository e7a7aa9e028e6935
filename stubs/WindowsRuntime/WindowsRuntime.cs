// Stand-in for the Windows Runtime metadata (Windows.winmd from Microsoft.Windows.SDK.Contracts),
// which the NuGet registry here does not serve. It declares only the types and members that
// CompositionBlurRenderer calls, and they hold values and nothing more: Windows' compositor is not
// rebuilt, so nothing here renders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public interface IAsyncAction
    {
        AsyncStatus Status { get; }
        void GetResults();
        void Close();
    }

    public static class PropertyValue
    {
    }
}

namespace Windows.Graphics.Effects
{
    public interface IGraphicsEffectSource
    {
    }

    public interface IGraphicsEffect : IGraphicsEffectSource
    {
        string Name { get; set; }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }
}

namespace Windows.System
{
    using Windows.Foundation;

    public sealed class DispatcherQueueController
    {
        public IAsyncAction ShutdownQueueAsync()
        {
            // Returns an action that has already completed, so callers never wait. In Windows the
            // dispatcher queue is shut down asynchronously, and the action completes only once
            // that is done.
            return new CompletedAction();
        }

        private sealed class CompletedAction : IAsyncAction
        {
            public AsyncStatus Status { get { return AsyncStatus.Completed; } }
            public void GetResults() { }
            public void Close() { }
        }
    }
}

namespace Windows.UI.Composition
{
    using Windows.Graphics.Effects;

    public class CompositionObject : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub. In Windows, disposing a composition object closes it and
        /// releases its compositor resources.
        /// </summary>
        public void Dispose() { }
    }

    public class CompositionBrush : CompositionObject { }
    public sealed class CompositionColorBrush : CompositionBrush
    {
        public Windows.UI.Color Color { get; set; }
    }
    public sealed class CompositionBackdropBrush : CompositionBrush { }
    public class CompositionClip : CompositionObject { }
    public sealed class InsetClip : CompositionClip { }

    public sealed class CompositionPropertySet : CompositionObject
    {
        private readonly Dictionary<string, float> scalars = new Dictionary<string, float>();

        public void InsertScalar(string propertyName, float value)
        {
            scalars[propertyName] = value;
        }
    }

    public sealed class CompositionEffectBrush : CompositionBrush
    {
        private readonly Dictionary<string, CompositionBrush> sources =
            new Dictionary<string, CompositionBrush>();
        private readonly CompositionPropertySet properties = new CompositionPropertySet();

        public CompositionPropertySet Properties { get { return properties; } }

        public void SetSourceParameter(string name, CompositionBrush source)
        {
            sources[name] = source;
        }
    }

    public sealed class CompositionEffectFactory : CompositionObject
    {
        public CompositionEffectBrush CreateBrush()
        {
            return new CompositionEffectBrush();
        }
    }

    public sealed class CompositionEffectSourceParameter : IGraphicsEffectSource
    {
        public CompositionEffectSourceParameter(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Visual : CompositionObject
    {
        public Vector2 Size { get; set; }
        public Vector3 Offset { get; set; }
        public CompositionClip Clip { get; set; }
    }

    public class ContainerVisual : Visual
    {
        private readonly VisualCollection children = new VisualCollection();

        public VisualCollection Children { get { return children; } }
    }

    public sealed class SpriteVisual : ContainerVisual
    {
        public CompositionBrush Brush { get; set; }
    }

    public sealed class VisualCollection : IEnumerable<Visual>
    {
        private readonly List<Visual> visuals = new List<Visual>();

        public void InsertAtBottom(Visual newChild)
        {
            visuals.Insert(0, newChild);
        }

        public void InsertAtTop(Visual newChild)
        {
            visuals.Add(newChild);
        }

        public void RemoveAll()
        {
            visuals.Clear();
        }

        public IEnumerator<Visual> GetEnumerator()
        {
            return visuals.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Compositor : CompositionObject
    {
        public ContainerVisual CreateContainerVisual() { return new ContainerVisual(); }
        public SpriteVisual CreateSpriteVisual() { return new SpriteVisual(); }
        public InsetClip CreateInsetClip() { return new InsetClip(); }
        public CompositionBackdropBrush CreateBackdropBrush() { return new CompositionBackdropBrush(); }

        public CompositionColorBrush CreateColorBrush(Windows.UI.Color color)
        {
            return new CompositionColorBrush { Color = color };
        }

        /// <summary>
        /// Ignores both arguments and returns an empty factory. In Windows, the effect description
        /// is compiled into the factory here.
        /// </summary>
        public CompositionEffectFactory CreateEffectFactory(IGraphicsEffect graphicsEffect,
            IEnumerable<string> animatableProperties)
        {
            return new CompositionEffectFactory();
        }
    }
}

namespace Windows.UI.Composition.Desktop
{
    public sealed class DesktopWindowTarget : Windows.UI.Composition.CompositionObject
    {
        public Windows.UI.Composition.Visual Root { get; set; }
    }
}
