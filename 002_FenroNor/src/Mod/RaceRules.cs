/*
 * RaceRules keeps the race session's fields and the one override it puts on the game, the
 * gamemode's allowCheats flag. Begin saves that flag and End writes it back. Ghost draws one
 * opponent from its state snapshots. SetTarget takes each snapshot in the shared frame and moves
 * it into this client's frame with GameBridge.OriginOffset. Tick runs each frame: it smooths
 * toward the latest target, builds the primitive body the first time it is needed, and hides the
 * ghost when it is stale, dead or too close. Destroy frees the objects, which outlive scene loads.
 */
using System;
using UnityEngine;
using FenroNor.Protocol;

namespace FenroNor.Mod
{
    // One place that holds the mode's overrides on the game, so they can be released reliably.
    internal static class RaceRules
    {
        public static bool Active;
        public static int Seed;
        public static bool Competitive = true;
        public static bool InRaceWorld;
        private static M_Gamemode _gamemode;
        /// <summary>
        /// Captured in Begin before any override and written back in End, so the gamemode leaves
        /// the race with the value it had.
        /// </summary>
        private static bool _originalAllowCheats;

        public static void Begin(M_Gamemode gamemode, int seed, bool competitive)
        {
            // Restarting on the same gamemode only updates the seed. Re-capturing here would save
            // the already-overridden false, and End would then restore false.
            if (Active && _gamemode == gamemode)
            {
                Seed = seed;
                Competitive = competitive;
                return;
            }
            // Restores the previous gamemode's flag before a different gamemode is captured.
            End();
            Active = true;
            Seed = seed;
            Competitive = competitive;
            _gamemode = gamemode;
            _originalAllowCheats = gamemode.allowCheats;
            if (!RaceConfig.CheatsAllowed)
            {
                gamemode.allowCheats = false;
            }
        }

        public static void End()
        {
            // A repeated End does nothing, so it never writes a stale saved value onto a gamemode.
            if (!Active)
            {
                return;
            }
            Active = false;
            if (_gamemode != null)
            {
                _gamemode.allowCheats = _originalAllowCheats;
            }
            _gamemode = null;
        }
    }

    internal sealed class Ghost
    {
        // Keyed off snapshot age (unscaled time), so a ghost whose state stops arriving is hidden.
        private const float StaleSeconds = 4f;
        // Closer than this to the viewer the ghost is hidden; between the two distances it fades in.
        private const float HideBelowDistance = 0.8f;
        /// <summary>
        /// Example: at 1.5 units away the alpha is scaled by (1.5 - 0.8) / (2.2 - 0.8) = 0.5.
        /// </summary>
        private const float FadeBelowDistance = 2.2f;

        private GameObject _root;
        private Transform _head;
        private Transform _body;
        private Transform _nose;
        private Transform _leftHand;
        private Transform _rightHand;
        private Material _material;

        /// <summary>
        /// False until the first snapshot, and again after Clear. The next SetTarget then snaps the
        /// smoothed values instead of gliding from old or zero positions.
        /// </summary>
        private bool _hasTarget;
        private float _lastUpdate;
        public bool Visible { get; private set; }

        private Vector3 _targetEye;
        private Vector3 _targetLeft;
        private Vector3 _targetRight;
        private bool _holdLeft;
        private bool _holdRight;
        private float _targetYaw;

        /// <summary>
        /// Smoothed values actually drawn, eased toward the _target fields in Tick.
        /// </summary>
        private Vector3 _eye;
        private Vector3 _left;
        private Vector3 _right;
        private float _yaw;
        private bool _dead;

        public Vector3 EyeWorld { get { return _eye; } }

        public void SetTarget(OpponentState s)
        {
            Vector3 offset = GameBridge.OriginOffset();
            _targetEye = new Vector3(s.X, s.Y, s.Z) + offset;
            _targetYaw = s.Yaw;
            _holdLeft = (s.Flags & StateFlags.LeftHold) != 0;
            _holdRight = (s.Flags & StateFlags.RightHold) != 0;
            // Hand targets change only while that hand holds. Otherwise Tick ignores them and
            // places the hand relative to the body.
            if (_holdLeft)
            {
                _targetLeft = new Vector3(s.LeftX, s.LeftY, s.LeftZ) + offset;
            }
            if (_holdRight)
            {
                _targetRight = new Vector3(s.RightX, s.RightY, s.RightZ) + offset;
            }
            _dead = (s.Flags & StateFlags.Dead) != 0;
            _lastUpdate = Time.unscaledTime;
            if (!_hasTarget)
            {
                _eye = _targetEye;
                _left = _targetLeft;
                _right = _targetRight;
                _yaw = _targetYaw;
            }
            _hasTarget = true;
        }

        public void Clear()
        {
            _hasTarget = false;
            SetVisible(false);
        }

        public void Tick(bool enabled, Color color, float opacity, Camera viewer)
        {
            // A dead opponent is hidden the same way as a stale or disabled one.
            if (!enabled || !_hasTarget || Time.unscaledTime - _lastUpdate >= StaleSeconds || _dead)
            {
                SetVisible(false);
                return;
            }
            if (_root == null)
            {
                // With no usable shader, _root stays null, so every later Tick tries Build again.
                if (!Build())
                {
                    return;
                }
            }
            // Exponential smoothing that does not depend on frame rate. At 60 fps, dt is about
            // 0.0167, so blend = 1 - e^-0.3, about 0.26 of the remaining gap per frame.
            float blend = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
            _eye = Vector3.Lerp(_eye, _targetEye, blend);
            _yaw = Mathf.LerpAngle(_yaw, _targetYaw, blend);
            if (_holdLeft)
            {
                _left = Vector3.Lerp(_left, _targetLeft, blend);
            }
            if (_holdRight)
            {
                _right = Vector3.Lerp(_right, _targetRight, blend);
            }
            float alpha = opacity;
            if (viewer != null)
            {
                float dist = Vector3.Distance(viewer.transform.position, _eye);
                // Never draw right around the viewer; fade in over the next stretch.
                if (dist < HideBelowDistance)
                {
                    SetVisible(false);
                    return;
                }
                alpha *= Mathf.Clamp01((dist - HideBelowDistance) / (FadeBelowDistance - HideBelowDistance));
            }
            Quaternion facing = Quaternion.Euler(0f, _yaw, 0f);
            _root.transform.SetPositionAndRotation(_eye, facing);
            // Part offsets are set again every tick, so changing these numbers takes effect
            // without rebuilding.
            _head.localPosition = Vector3.zero;
            _body.localPosition = new Vector3(0f, -0.62f, 0f);
            _nose.localPosition = new Vector3(0f, -0.02f, 0.20f);

            // Hands mirror the real hold points. An empty hand sits where the body hangs.
            Vector3 bodyOffset = new Vector3(0f, -0.62f, 0f);
            // An empty hand sits 0.38 units to the side, 0.10 forward and 0.62 below the eye,
            // rotated by the yaw, so it follows the body's turn.
            _leftHand.position = _holdLeft ? _left : _eye + facing * (new Vector3(-0.38f, 0f, 0.10f) + bodyOffset);
            _rightHand.position = _holdRight ? _right : _eye + facing * (new Vector3(0.38f, 0f, 0.10f) + bodyOffset);

            Color c = color;
            c.a = alpha;
            // All parts share this one material, so a single color write tints the whole ghost and
            // sets its fade alpha.
            _material.color = c;
            SetVisible(true);
        }

        public void Destroy()
        {
            if (_root != null)
            {
                // The material is created separately, so it is not freed with the objects and
                // needs its own Destroy.
                UnityEngine.Object.Destroy(_root);
            }
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }
            _root = null;
            _material = null;
        }

        private void SetVisible(bool visible)
        {
            Visible = visible;
            // SetActive is called only on a real change, not every frame.
            if (_root != null && _root.activeSelf != visible)
            {
                _root.SetActive(visible);
            }
        }

        private bool Build()
        {
            // Tries shaders in order and takes the first that is found.
            Shader shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                Plugin.Log.LogWarning("No usable shader for the ghost; it will not be drawn.");
                return false;
            }
            // HideAndDontSave and DontDestroyOnLoad keep these objects alive across scene loads,
            // so they persist until Destroy is called.
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _root = new GameObject("FenroNor Ghost") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _head = Part(PrimitiveType.Sphere, new Vector3(0.34f, 0.34f, 0.34f));
            _body = Part(PrimitiveType.Capsule, new Vector3(0.46f, 0.42f, 0.46f));
            _nose = Part(PrimitiveType.Cube, new Vector3(0.09f, 0.09f, 0.18f));
            _leftHand = Part(PrimitiveType.Sphere, new Vector3(0.18f, 0.18f, 0.18f));
            _rightHand = Part(PrimitiveType.Sphere, new Vector3(0.18f, 0.18f, 0.18f));
            return true;
        }

        private Transform Part(PrimitiveType type, Vector3 scale)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.hideFlags = HideFlags.HideAndDontSave;
            // The collider is removed so the ghost does not take part in physics.
            Collider col = go.GetComponent<Collider>();
            if (col != null)
            {
                UnityEngine.Object.Destroy(col);
            }
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // worldPositionStays false keeps the part's position and scale relative to the root.
            go.transform.SetParent(_root.transform, false);
            go.transform.localScale = scale;
            return go.transform;
        }
    }
}
