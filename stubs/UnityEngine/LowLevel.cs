// Stand-in for the Unity engine: the player loop description (UnityEngine.LowLevel) with a default
// loop of the main phases (UnityEngine.PlayerLoop). SetPlayerLoop stores the loop; the player
// runs the update delegates in it (stubs/Player/Host.cs).
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public PlayerLoopSystem.UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
    }

    public static class PlayerLoop
    {
        internal static PlayerLoopSystem? current;

        /// <summary>
        /// Each phase in this default loop holds a single step with no update delegate; Unity's
        /// default loop has many steps per phase, each backed by a native update function.
        /// </summary>
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current ?? new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(UnityEngine.PlayerLoop.TimeUpdate), typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                Phase(typeof(UnityEngine.PlayerLoop.Initialization), typeof(UnityEngine.PlayerLoop.Initialization.PlayerUpdateTime)),
                Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager)),
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreUpdate), typeof(UnityEngine.PlayerLoop.PreUpdate.SendMouseEvents)),
                Phase(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering)),
            }
        };

        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        static PlayerLoopSystem Phase(Type type, Type step) =>
            new PlayerLoopSystem { type = type, subSystemList = new[] { new PlayerLoopSystem { type = step } } };
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Initialization { public struct PlayerUpdateTime { } }
    public struct EarlyUpdate { public struct UpdateInputManager { } }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct PreUpdate { public struct SendMouseEvents { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}
