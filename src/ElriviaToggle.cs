/*
 * Lets the Elrivia UI plugin be switched off and back on during play by reaching into its types
 * with reflection. Setup must run first. It finds the plugin instance, resolves every method,
 * field and event needed, and patches Start and OnDestroy so they are skipped while off. Apply
 * then routes to TurnOff, which saves the theme's handlers and runs Elrivia's teardown, or to
 * TurnOn, which rebuilds the theme, fonts, root, event links and patches in a fixed order. The
 * static off flag is shared by both directions and by the two prefixes.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VelviTra;

/// <summary>
/// Switches Elrivia's UI off and on while the game runs. Off tears the UI down
/// and holds back Elrivia's Start and OnDestroy. On builds the UI again by
/// calling Elrivia's own setup methods, which are found by reflection.
/// </summary>
internal static class ElriviaToggle
{
    private const string TestedVersion = "0.4.0";
    private const string PluginTypeName = "Elrivia.UI.Plugin";
    private const string ThemeTypeName = "Elrivia.UI.Theme";
    private const string RootTypeName = "Elrivia.UI.Root";
    private const string FontsTypeName = "Elrivia.UI.Fonts";
    private const string ExtraRowsTypeName = "Elrivia.UI.ExtraRows";
    private const string ModelTypeName = "Elrivia.UI.Deeds.Model";
    private const string KnotsTypeName = "Elrivia.UI.Knots";
    private const string ThemeHandlersName = "Changed";
    private const string OffMessage = "Elrivia UI off";
    private const string OnMessage = "Elrivia UI on";

    private const string RestartMessage =
        "Elrivia UI couldn't turn back on while playing. Restart the game to turn it on.";

    /// <summary>
    /// The running Elrivia plugin, set by Setup; Apply does nothing while it is null.
    /// </summary>
    private static BaseUnityPlugin elrivia;

    private static MethodInfo teardown;
    private static MethodInfo start;
    private static MethodInfo patch;
    private static MethodInfo onEarned;
    private static FieldInfo themeField;
    private static FieldInfo instanceField;
    private static ConstructorInfo themeConstructor;
    private static MethodInfo loadFonts;
    private static MethodInfo createRoot;
    private static MethodInfo applyExtraRows;
    private static MethodInfo bindKnots;
    private static EventInfo themeChanged;
    private static EventInfo earned;
    private static FieldInfo themeHandlers;

    // The handlers subscribed to Elrivia's theme before turning off, so the
    // rebuilt theme can get them back when turning on.
    private static Delegate savedThemeHandlers;

    /// <summary>
    /// True between a completed TurnOff and the next TurnOn. Both prefixes read it, and it makes a
    /// repeated call in the same direction do nothing.
    /// </summary>
    private static bool off;
    /// <summary>
    /// Set once by Application.quitting and never cleared.
    /// </summary>
    private static bool quitting;

    /// <summary>
    /// Looks Elrivia up and patches what switching it off and on needs. False
    /// when any of it is missing, in which case the switch does nothing.
    /// </summary>
    internal static bool Setup(Harmony harmony)
    {
        // Without an installed and loaded instance there is nothing to switch.
        if (!Chainloader.PluginInfos.TryGetValue(VelviTraPlugin.ElriviaGuid, out PluginInfo info)
            || info.Instance == null)
            return false;

        // A different version only warns. Setup still goes on, and fails below only if something
        // it needs is missing.
        if (info.Metadata.Version.ToString() != TestedVersion)
            VelviTraPlugin.Log.LogWarning(
                $"Elrivia UI {info.Metadata.Version} is installed; switching it on and off was made for {TestedVersion} and may not work.");

        elrivia = info.Instance;
        Type type = AccessTools.TypeByName(PluginTypeName);
        Type theme = AccessTools.TypeByName(ThemeTypeName);
        Type root = AccessTools.TypeByName(RootTypeName);
        Type fonts = AccessTools.TypeByName(FontsTypeName);
        Type extraRows = AccessTools.TypeByName(ExtraRowsTypeName);
        Type deeds = AccessTools.TypeByName(ModelTypeName);

        if (type == null || theme == null || root == null || fonts == null || extraRows == null
            || deeds == null)
            return false;

        teardown = AccessTools.Method(type, "Teardown");
        start = AccessTools.Method(type, "Start");
        patch = AccessTools.Method(type, "Patch", new[] { typeof(bool) });
        onEarned = AccessTools.Method(type, "OnEarned");
        MethodInfo onDestroy = AccessTools.Method(type, "OnDestroy");
        themeField = AccessTools.Field(type, "_theme");
        instanceField = AccessTools.Field(type, "Instance");
        themeConstructor = AccessTools.Constructor(theme, new[] { typeof(string) }, false);
        loadFonts = AccessTools.Method(fonts, "Load", new[] { typeof(string) });
        createRoot = AccessTools.Method(root, "Create", new[] { theme });
        applyExtraRows = AccessTools.Method(extraRows, "Apply", Type.EmptyTypes);
        Type knots = AccessTools.TypeByName(KnotsTypeName);
        // Knots are optional: if the type or its Bind method is missing, TurnOn skips binding
        // instead of Setup failing.
        bindKnots = knots != null ? AccessTools.Method(knots, "Bind", Type.EmptyTypes) : null;
        themeChanged = theme.GetEvent(ThemeHandlersName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        earned = deeds.GetEvent("Earned",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // The event and its backing field share a name, and the field is read to copy out the
        // current handlers.
        themeHandlers = AccessTools.Field(theme, ThemeHandlersName);

        // The field behind the theme's event has to hold a delegate, because
        // its handlers are later subscribed to the rebuilt theme.
        if (themeHandlers != null && !typeof(Delegate).IsAssignableFrom(themeHandlers.FieldType))
            themeHandlers = null;

        // Every member except the knots binding is required, so one missing member leaves the
        // switch inactive.
        if (teardown == null || start == null || patch == null || onEarned == null
            || onDestroy == null || themeField == null || instanceField == null
            || themeConstructor == null || loadFonts == null || createRoot == null
            || themeHandlers == null || applyExtraRows == null || themeChanged == null || earned == null)
            return false;

        // Start is skipped while off. OnDestroy is skipped while off and also
        // while the game is quitting, which a flag set on quitting tracks.
        harmony.Patch(start, prefix: new HarmonyMethod(typeof(ElriviaToggle), nameof(SkipWhileOff)));
        harmony.Patch(onDestroy, prefix: new HarmonyMethod(typeof(ElriviaToggle), nameof(SkipWhileOffOrQuitting)));
        Application.quitting += () => quitting = true;
        return true;
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original method, so Start runs only while not off.
    /// </summary>
    private static bool SkipWhileOff() => !off;

    private static bool SkipWhileOffOrQuitting() => !off && !quitting;

    internal static void Apply(bool on)
    {
        if (elrivia == null) return;

        if (on) TurnOn();
        else TurnOff();
    }

    private static void TurnOff()
    {
        if (off) return;

        // Read before teardown, because TurnOn builds a new theme object and the old one's
        // handlers would otherwise be lost.
        object theme = themeField.GetValue(elrivia);
        if (theme != null)
            savedThemeHandlers = themeHandlers.GetValue(theme) as Delegate;

        try
        {
            // Elrivia's own teardown of its UI.
            teardown.Invoke(elrivia, null);
        }
        catch (Exception e)
        {
            // A failed teardown is only logged. The plugin is still disabled and marked off, so a
            // later TurnOn can try a full rebuild.
            VelviTraPlugin.Log.LogWarning($"Turning Elrivia UI off didn't fully finish: {e.GetBaseException().Message}");
        }

        elrivia.enabled = false;
        off = true;
        Tell(OffMessage);
    }

    private static void TurnOn()
    {
        if (!off) return;

        try
        {
            // Instance is a static field, hence the null target.
            instanceField.SetValue(null, elrivia);

            // The theme is read from the BepInEx config folder, and fonts are loaded from the
            // cache folder.
            object theme = themeConstructor.Invoke(new object[] { Paths.ConfigPath });
            themeField.SetValue(elrivia, theme);
            loadFonts.Invoke(null, new object[] { Paths.CachePath });

            // The knots are bound before the UI root is created.
            bindKnots?.Invoke(null, null);

            createRoot.Invoke(null, new object[] { theme });

            // Gives the rebuilt theme the handlers the old one had.
            if (savedThemeHandlers != null)
                Subscribe(themeChanged, theme, savedThemeHandlers);

            // Reconnects Elrivia to the Earned event.
            Subscribe(earned, target: null, Delegate.CreateDelegate(earned.EventHandlerType, elrivia, onEarned));

            // Cleared before Start is invoked below, because the Start prefix would otherwise skip
            // it; Harmony's patch applies to reflective calls too.
            off = false;

            // Applies Elrivia's patches and extra rows again.
            patch.Invoke(elrivia, new object[] { false });
            applyExtraRows.Invoke(null, null);

            // Runs Elrivia's Start and enables the plugin again.
            start.Invoke(elrivia, null);
            elrivia.enabled = true;

            // Brings the theme opacity up to date, including changes made while off.
            ThemeOpacity.Reapply(notify: true);

            Tell(OnMessage);
        }
        catch (Exception e)
        {
            VelviTraPlugin.Log.LogError($"Couldn't turn Elrivia UI back on while playing: {e.GetBaseException()}");
            // Cleared so TurnOff doesn't return early. It then tears down whatever was rebuilt and
            // sets off again, leaving Elrivia disabled until a restart.
            off = false;
            TurnOff();
            Tell(RestartMessage);
        }
    }

    private static void Subscribe(EventInfo evt, object target, Delegate handler)
    {
        // Passing true also returns a non-public add accessor. A null target below means a static
        // event, as with Earned.
        MethodInfo add = evt.GetAddMethod(true);
        if (add == null)
            throw new MissingMethodException(evt.DeclaringType?.Name, "add_" + evt.Name);
        add.Invoke(target, new object[] { handler });
    }

    private static void Tell(string message)
    {
        // Without a HUD instance the message is dropped.
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message);
    }
}
