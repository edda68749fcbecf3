// Stand-in for Outlook as the add-in's host program (not rebuilt): it creates the session, loads the add-in marked with
// StartupObjectAttribute through the runtime's lifecycle, shows its ribbons, clicks their buttons, and shuts it down.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace OutlookStandIn
{
    public sealed class Host : IServiceProvider
    {
        public Application Application { get; } = new Application();
        public OutlookAddInBase AddIn { get; private set; }
        public List<RibbonBase> Ribbons { get; } = new List<RibbonBase>();

        public object GetService(Type serviceType) => serviceType == typeof(Application) ? Application : null;

        /// <summary>Loads the add-in of the assembly (its Startup runs here), then shows its ribbons.</summary>
        public OutlookAddInBase Start(Assembly addIn)
        {
            var type = addIn.GetTypes().Single(t => t.IsDefined(typeof(StartupObjectAttribute)));
            AddIn = (OutlookAddInBase)Activator.CreateInstance(type, new Factory(), this);
            AddIn.Load();
            foreach (var ribbonType in addIn.GetTypes().Where(t => typeof(RibbonBase).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var ribbon = (RibbonBase)Activator.CreateInstance(ribbonType, true);
                Ribbons.Add(ribbon);
                ribbon.OnLoad();
            }
            return AddIn;
        }

        /// <summary>The user clicks the ribbon button with this name.</summary>
        public void Click(string buttonName) => Button(buttonName).OnClick();

        public RibbonButton Button(string name) => Ribbons
            .SelectMany(r => r.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f => f.GetValue(r)))
            .OfType<RibbonButton>().Single(b => b.Name == name);

        public void Stop() => AddIn.Unload();
    }
}
