// Stand-in for the VSTO add-in runtime (Microsoft.Office.Tools.*, Microsoft.VisualStudio.Tools.Applications.Runtime; not served):
// the add-in base class with the lifecycle that a generated ThisAddIn.Designer.cs expects, the factory, the task pane
// collection and ribbon buttons.
using System;
using System.ComponentModel;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Marks the class the host creates when it loads the add-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { }
    }

    /// <summary>Cached data of a document; an add-in has none, so its DataHost is null.</summary>
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }
}

namespace Microsoft.Office.Tools
{
    public sealed class CustomTaskPaneCollection : IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public class Factory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(object hostItemProvider, IServiceProvider serviceProvider,
            string primaryCookie, string identifier, object containerComponent) => new CustomTaskPaneCollection();
    }

    public abstract class OutlookAddInBase : ISupportInitialize
    {
        private readonly IServiceProvider _serviceProvider;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public Microsoft.VisualStudio.Tools.Applications.Runtime.ICachedDataProvider DataHost => null;

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_serviceProvider.GetService(type);

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }

        /// <summary>The runtime's order when Outlook loads an add-in.</summary>
        internal void Load()
        {
            Initialize();
            InitializeDataBindings();
            FinishInitialization();
        }

        internal void Unload() => OnShutdown();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonUIEventArgs : EventArgs { }
    public class RibbonControlEventArgs : EventArgs { }
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    /// <summary>A ribbon of the add-in; the host creates each one and raises Load when Outlook shows it.</summary>
    public abstract class RibbonBase
    {
        public event RibbonUIEventHandler Load;
        internal void OnLoad() => Load?.Invoke(this, new RibbonUIEventArgs());
    }

    public class RibbonButton
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool Enabled { get; set; } = true;
        public event RibbonControlEventHandler Click;
        internal void OnClick() { if (Enabled) Click?.Invoke(this, new RibbonControlEventArgs()); }
    }
}
