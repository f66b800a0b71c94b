// A stand-in for Kerbal Space Program's scene start, events and toolbar, which can't be
// had here: only the members that are called, doing what KSP does with them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public delegate void Callback();

public enum GameScenes
{
    FLIGHT
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Flight
    }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class HighLogic
{
    private static readonly HashSet<Type> startedOnce = new HashSet<Type>();

    public static bool LoadedSceneIsFlight { get; private set; }
    public static GUISkin Skin { get; } = new GUISkin();

    // KSP's share of starting a scene: the database first; then, in flight, every vessel
    // module on every vessel, the flight add-ons, the flight globals and the toolbar.
    public static void LoadScene(GameScenes scene)
    {
        GameDatabase.Instance.Load();
        LoadedSceneIsFlight = scene == GameScenes.FLIGHT;
        List<Type> plugins = PluginTypes();
        foreach (Vessel v in FlightGlobals.Vessels)
        {
            v.loaded = true;
            foreach (Type t in plugins.Where(t => t.IsSubclassOf(typeof(VesselModule))))
            {
                v.gameObject.AddComponent(t);
            }
        }
        foreach (Type t in plugins)
        {
            KSPAddon addon = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
            if (addon == null || addon.startup != KSPAddon.Startup.Flight || (addon.once && !startedOnce.Add(t)))
            {
                continue;
            }
            new GameObject(t.Name).AddComponent(t);
        }
        FlightGlobals.ActiveVessel = FlightGlobals.Vessels.FirstOrDefault();
        FlightGlobals.ready = true;
        KSP.UI.Screens.ApplicationLauncher.Instance = new KSP.UI.Screens.ApplicationLauncher();
        KSP.UI.Screens.ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
    }

    // KSP looks for a plug-in's classes in every loaded assembly that builds on the game's.
    private static List<Type> PluginTypes()
    {
        string game = typeof(HighLogic).Assembly.GetName().Name;
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == game))
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsClass && !t.IsAbstract)
            .ToList();
    }
}

public class EventVoid
{
    private readonly List<Callback> handlers = new List<Callback>();

    public void Add(Callback evt)
    {
        handlers.Add(evt);
    }

    public void Remove(Callback evt)
    {
        handlers.Remove(evt);
    }

    public void Fire()
    {
        foreach (Callback h in handlers.ToArray())
        {
            h();
        }
    }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        public enum AppScenes
        {
            FLIGHT
        }

        public static bool Ready { get; internal set; }
        public static ApplicationLauncher Instance { get; internal set; }

        // The buttons on the toolbar, which the host clicks as the player would.
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        // The toolbar is drawn by the game, so the scenes and the icon only matter there.
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
        }
    }

    public class ApplicationLauncherButton
    {
        private readonly Callback onTrue;
        private readonly Callback onFalse;

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
        }

        // As a click that switches the button on.
        public void SetTrue()
        {
            onTrue();
        }

        // As a click that switches the button off.
        public void SetFalse()
        {
            onFalse();
        }
    }
}
