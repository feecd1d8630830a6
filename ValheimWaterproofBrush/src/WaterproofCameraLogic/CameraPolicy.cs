/*
 * Gives pure helpers for a free camera: range and ray-length limits, view-relative movement, input
 * normalisation, and detectors for a held button, a two-button chord and a keyboard key. The
 * detector classes are stepped once per frame with the elapsed time, keep their state between
 * steps, and return true only on the step that fires. Reset clears that state.
 */
using System;

namespace WaterproofCameraLogic
{
    internal struct MovementVector
    {
        internal float X;
        internal float Y;
        internal float Z;

        internal MovementVector(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    internal static class CameraMath
    {
        internal static float FreeCameraRange(float baseMetres, float minimumBase, float multiplier)
        {
            // Non-finite values fall back first: base to 25, multiplier to 2. Example: base 40,
            // minimum 10, multiplier 1.5 clamps to 25 × 1.5 = 37.5.
            return Clamp(baseMetres, 25f, minimumBase, 25f) *
                Clamp(multiplier, 2f, 1f, 2f);
        }

        internal static float BuildRayDistance(
            float cameraEyeDistance,
            float appliedReach,
            float pieceExtraDistance)
        {
            // A negative extra distance is ignored, and one extra metre is added, with 50 as the
            // floor: 6 + 5 + 0 + 1 = 12 gives 50.
            return Math.Max(50f, cameraEyeDistance + appliedReach + Math.Max(0f, pieceExtraDistance) + 1f);
        }

        internal static MovementVector ViewRelativeMovement(
            float yawDegrees,
            float pitchDegrees,
            float strafe,
            float vertical,
            float forward)
        {
            double yaw = yawDegrees * Math.PI / 180d;
            double pitch = pitchDegrees * Math.PI / 180d;
            float yawSin = (float)Math.Sin(yaw);
            float yawCos = (float)Math.Cos(yaw);
            float pitchCos = (float)Math.Cos(pitch);
            float pitchSin = (float)Math.Sin(pitch);
            // Right stays horizontal and follows yaw only, while forward also tilts with pitch,
            // positive pitch pointing down. Example: yaw 90, pitch 0, forward 1 gives (1, 0, 0).
            float rightX = yawCos;
            float rightZ = -yawSin;
            float forwardX = yawSin * pitchCos;
            float forwardY = -pitchSin;
            float forwardZ = yawCos * pitchCos;
            return new MovementVector(
                rightX * strafe + forwardX * forward,
                vertical + forwardY * forward,
                rightZ * strafe + forwardZ * forward);
        }

        internal static float Clamp(float value, float fallback, float min, float max)
        {
            // NaN would pass through Math.Min and Math.Max, so non-finite input is swapped for the
            // fallback before clamping.
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        internal static void NormalizeInput(ref float x, ref float y, ref float z)
        {
            float magnitude = x * x + y * y + z * z;
            // Only vectors longer than 1 are shrunk, so combined inputs cannot exceed full speed:
            // (1, 0, 1) becomes about (0.707, 0, 0.707).
            if (magnitude <= 1f) return;
            float scale = (float)Math.Sqrt(magnitude);
            x /= scale;
            y /= scale;
            z /= scale;
        }

        internal static void ClampToSphere(ref float x, ref float y, ref float z, float radius)
        {
            float magnitude = x * x + y * y + z * z;
            // Near-zero vectors are left alone to avoid dividing by a tiny root; longer ones are
            // scaled onto the sphere's surface.
            if (magnitude <= radius * radius || magnitude < 0.0000000001f) return;
            float scale = radius / (float)Math.Sqrt(magnitude);
            x *= scale;
            y *= scale;
            z *= scale;
        }

        internal static bool ControllerToggleEligible(
            bool enabled,
            bool localPlayerPresent,
            bool modal,
            bool active,
            bool hasBuildingTool)
        {
            // Passes either while already active or while a building tool is held, and never
            // during a modal or without a local player.
            return enabled && localPlayerPresent && !modal && (active || hasBuildingTool);
        }
    }

    internal sealed class HoldToggle
    {
        private float _held;
        private bool _fired;
        internal bool Step(bool pressed, float dt)
        {
            if (!pressed)
            {
                _held = 0f;
                _fired = false;
                return false;
            }
            // Each step adds at most 0.1 s, so a long frame cannot fire at once: firing needs at
            // least five held steps, once per press.
            _held += CameraMath.Clamp(dt, 0f, 0f, 0.1f);
            if (_fired || _held < 0.5f) return false;
            _fired = true;
            return true;
        }
        internal void Reset()
        {
            _held = 0f;
            _fired = false;
        }
    }

    internal sealed class ButtonChordToggle
    {
        private float _window;
        private float _bothHeld;
        private bool _fired;
        internal bool Step(bool left, bool right, float dt)
        {
            dt = CameraMath.Clamp(dt, 0f, 0f, 0.1f);
            if (!left && !right)
            {
                Reset();
                return false;
            }
            // The window counts time since either button went down, capped at 2 s. A chord fires
            // if both are down within 0.35 s, or after both are held together for 0.25 s. Example:
            // right joining at 0.5 s fires about 0.25 s later. It stays fired until both buttons
            // are released.
            _window = Math.Min(2f, _window + dt);
            if (left && right)
            {
                _bothHeld = Math.Min(1f, _bothHeld + dt);
                if (!_fired && (_window <= 0.35f || _bothHeld >= 0.25f))
                {
                    _fired = true;
                    return true;
                }
            }
            else
            {
                _bothHeld = 0f;
            }
            return false;
        }
        internal void Reset()
        {
            _window = 0f;
            _bothHeld = 0f;
            _fired = false;
        }
    }

    internal sealed class CameraToggleInput
    {
        private readonly ButtonChordToggle _chord = new ButtonChordToggle();
        private int _keyboardFrame = -1;
        private bool _waitForRelease;

        internal bool HasPendingKeyboard { get { return _keyboardFrame >= 0; } }

        internal bool Step(
            int frame,
            bool keyDown,
            bool keyboardAllowed,
            bool left,
            bool right,
            bool controllerAllowed,
            float dt)
        {
            if (_waitForRelease)
            {
                // After Reset(true), nothing counts until the key and both buttons are all up, so
                // inputs held at reset cannot toggle.
                if (keyDown || left || right) return false;
                _waitForRelease = false;
            }
            // The chord is stepped even when the controller is disallowed; a chord firing then is
            // consumed without toggling.
            bool chordFired = _chord.Step(left, right, dt);
            if (!keyboardAllowed) CancelPending();
            // A key press recorded on one frame toggles on a later frame's step, if still allowed;
            // holding the key is not required.
            bool keyboardConfirmed = HasPendingKeyboard && frame > _keyboardFrame;
            if ((chordFired && controllerAllowed) || keyboardConfirmed)
            {
                CancelPending();
                return true;
            }
            // Reached only when nothing toggled; a repeated key-down moves the recorded frame
            // forward.
            if (keyDown && keyboardAllowed) _keyboardFrame = frame;
            return false;
        }

        internal void CancelPending() { _keyboardFrame = -1; }
        internal void Reset(bool waitForRelease)
        {
            CancelPending();
            _chord.Reset();
            _waitForRelease = waitForRelease;
        }
    }

    internal static class BrushSessionRules
    {
        internal static bool CanStay(bool brushSelected, bool playerAlive, bool activityChanged)
        {
            // Any one failing condition ends the stay.
            return brushSelected && playerAlive && !activityChanged;
        }
    }
}
