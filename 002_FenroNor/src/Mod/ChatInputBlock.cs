using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FenroNor.Mod;

/// <summary>
/// While the chat box is being typed into, the game's input tables are blanked out right after
/// InputManager.UpdateInputs has filled them. Buttons that were held when typing began stay held;
/// every other button and all vector inputs are zeroed. The development console's LateUpdate is
/// skipped for the same time.
/// </summary>
internal static class ChatInputBlock
{
    private static bool _typing;
    /// <summary>
    /// Starts far enough back that Active is false before any chat has closed.
    /// </summary>
    private static int _endFrame = -10;
    private static readonly Dictionary<InputManager.ButtonInput, bool> Held = new();

    private static AccessTools.FieldRef<InputManager, List<InputManager.ButtonInput>>? _buttons;
    private static AccessTools.FieldRef<InputManager, List<InputManager.VectorInput>>? _vectors;

    /// <summary>
    /// True while typing, and on the frame the box closes and the one after it, so the keys that
    /// closed it do not reach the game.
    /// </summary>
    public static bool Active => _typing || Time.frameCount <= _endFrame + 1;

    public static void Apply(Harmony harmony)
    {
        // The tables are private fields, so they are reached by name through field refs.
        _buttons = AccessTools.FieldRefAccess<InputManager, List<InputManager.ButtonInput>>("buttonInputs");
        _vectors = AccessTools.FieldRefAccess<InputManager, List<InputManager.VectorInput>>("vectorInputs");

        PatchOne(harmony,
            AccessTools.Method(typeof(InputManager), nameof(InputManager.UpdateInputs)),
            prefix: null, postfix: nameof(AfterUpdateInputs));
        // The console handles its own input in LateUpdate, so it is skipped while typing.
        PatchOne(harmony,
            AccessTools.Method(typeof(CommandConsole), "LateUpdate"),
            prefix: nameof(BeforeConsoleUpdate), postfix: null);
    }

    private static void PatchOne(Harmony harmony, System.Reflection.MethodBase? target,
        string? prefix, string? postfix)
    {
        if (target == null)
        {
            Plugin.Log.LogError(
                $"Chat input block: patch target missing for {prefix ?? postfix}. The game may have been updated.");
            return;
        }
        try
        {
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(ChatInputBlock), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(ChatInputBlock), postfix));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Chat input block: could not patch {target.Name}: {e.Message}");
        }
    }

    public static void Begin()
    {
        _typing = true;
        // Snapshot of which buttons were held when typing began; held movement stays held instead
        // of being released mid-type.
        Held.Clear();
        var im = InputManager.instance;
        var buttons = im != null && _buttons != null ? _buttons(im) : null;
        if (buttons != null)
        {
            foreach (var input in buttons)
            {
                if (input != null)
                {
                    Held[input] = input.Pressed;
                }
            }
        }
    }

    public static void End()
    {
        _typing = false;
        // Active stays true for this frame and the next.
        _endFrame = Time.frameCount;
    }

    /// <summary>
    /// Runs once per frame, right after InputManager.UpdateInputs has filled the tables.
    /// </summary>
    private static void AfterUpdateInputs(InputManager __instance)
    {
        if (!Active)
        {
            return;
        }
        try
        {
            var buttons = _buttons!(__instance);
            if (buttons != null)
            {
                foreach (var input in buttons)
                {
                    if (input == null)
                    {
                        continue;
                    }
                    // Buttons not in the snapshot, or released at the start, read as not pressed.
                    var held = Held.TryGetValue(input, out var h) && h;
                    input.Pressed = held;
                    // Down and Up are always cleared so no press or release edge reaches the game
                    // while typing.
                    input.Down = false;
                    input.Up = false;
                }
            }

            var vectors = _vectors!(__instance);
            if (vectors != null)
            {
                foreach (var input in vectors)
                {
                    if (input == null)
                    {
                        continue;
                    }
                    input.vector = Vector2.zero;
                    input.axis = 0f;
                    input.Pressed = false;
                    input.Down = false;
                    input.Up = false;
                }
            }
        }
        catch (Exception e)
        {
            // On failure typing is switched off so the game does not stay locked out; the chat box
            // still thinks it is open.
            Plugin.Log.LogError($"Chat input block failed: {e.Message}");
            _typing = false;
        }
    }

    /// <summary>Skip the dev console's own input handling while a draft is open.</summary>
    private static bool BeforeConsoleUpdate() => !Active;
}
