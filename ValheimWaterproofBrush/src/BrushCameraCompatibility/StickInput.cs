/*
 * Looks up the four joystick axis readers on a supplied input type by reflection and stores them
 * as plain float delegates, so callers never touch reflection per frame. Initialize must run
 * before any field is read, since the fields stay null until then. Bind tries three method shapes
 * in order and, failing all, warns and returns a reader that always yields zero.
 */
using System;
using System.Reflection;

namespace BrushCameraCompatibility
{
    internal static class StickInput
    {
        internal static Func<float> RightStickX;
        internal static Func<float> RightStickY;
        internal static Func<float> LeftStickX;
        internal static Func<float> LeftStickY;

        /// <summary>
        /// Each call rebinds all four axes, so calling again with another type replaces the readers
        /// rather than adding to them.
        /// </summary>
        internal static void Initialize(Type inputType, Action<string> warning)
        {
            RightStickX = Bind(inputType, "GetJoyRightStickX", warning);
            RightStickY = Bind(inputType, "GetJoyRightStickY", warning);
            LeftStickX = Bind(inputType, "GetJoyLeftStickX", warning);
            LeftStickY = Bind(inputType, "GetJoyLeftStickY", warning);
        }

        internal static Func<float> Bind(Type type, string name, Action<string> warning)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            // The cheapest case is a static, parameterless float method, which becomes a direct
            // delegate with no per-call reflection.
            var exact = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (exact != null && exact.ReturnType == typeof(float))
                return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), exact);

            var flagged = type.GetMethod(name, flags, null, new Type[] { typeof(bool) }, null);
            if (flagged != null && flagged.ReturnType == typeof(float))
            {
                Func<bool, float> call = (Func<bool, float>)Delegate.CreateDelegate(typeof(Func<bool, float>), flagged);
                var parameter = flagged.GetParameters()[0];
                // The flag passed on every read is true only when the parameter's declared default
                // is true; no default or a false default both give false.
                bool value = parameter.HasDefaultValue && parameter.DefaultValue is true;
                return delegate { return call(value); };
            }

            // Last resort: any same-named float overload whose parameters can all be filled from
            // their defaults, called through Invoke on each read.
            foreach (var candidate in type.GetMethods(flags))
            {
                if (candidate.Name != name || candidate.ReturnType != typeof(float)) continue;
                var parameters = candidate.GetParameters();
                if (parameters.Length == 0) continue;
                object[] arguments = new object[parameters.Length];
                bool supported = true;
                for (int index = 0; index < parameters.Length; index++)
                {
                    // A missing default or a by-ref parameter cannot be filled from defaults, so
                    // the whole overload is skipped.
                    if (!parameters[index].HasDefaultValue || parameters[index].ParameterType.IsByRef)
                    { supported = false; break; }
                    // The arguments array is built once and reused by every call of the returned
                    // delegate.
                    arguments[index] = parameters[index].DefaultValue;
                }
                if (!supported) continue;
                return delegate { return (float)candidate.Invoke(null, arguments); };
            }

            // A zero reader makes the axis read as centred, so controller code keeps working with
            // that axis inert.
            warning("WaterproofYourWood: unsupported controller axis " + name + ". This axis is disabled; keyboard/mouse remain available.");
            return delegate { return 0f; };
        }
    }
}
