// Stand-in for Unity's player loop (engine host): boot with a start scene, step frames (fixed updates, Start, Update, ECS, LateUpdate, OnGUI, destroys, continuations).
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static partial class Player
    {
        static MainThreadContext context;
        static List<Action> nextFrame = new List<Action>();
        static float fixedAccumulator;

        public static int Frame { get; private set; }

        /// <summary>Tears down a previous game, resets the engine state, then builds the start scene (objects m_Go to the core scene).</summary>
        public static void Boot(Action buildStartScene)
        {
            Runtime.Reset();
            context?.Close();
            nextFrame = new List<Action>();
            Frame = 0;
            fixedAccumulator = 0f;
            UnityEngine.Time.Reset();
            Screen.Reset();
            QualitySettings.Reset();
            Cursor.Reset();
            SceneManager.Reset();
            PhysicsRuntime.Reset();
            InputRuntime.Reset();
            ScreenText.Reset();
            AssetRegistry.Reset();
            EcsRuntime.Boot();
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            buildStartScene?.Invoke();
        }

        public static void Step(float dt = 1f / 60f)
        {
            if (context == null) throw new InvalidOperationException("Host.Player.Boot must run first.");
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            var due = nextFrame;
            nextFrame = new List<Action>();
            Frame++;
            UnityEngine.Time.BeginFrame(dt);

            Runtime.RunStarts();
            fixedAccumulator += UnityEngine.Time.deltaTime;
            float fixedStep = UnityEngine.Time.fixedDeltaTime;
            while (fixedStep > 0f && fixedAccumulator >= fixedStep)
            {
                fixedAccumulator -= fixedStep;
                UnityEngine.Time.inFixed = true;
                try
                {
                    Runtime.Call("FixedUpdate");
                    Guard(PhysicsRuntime.FixedStep);
                }
                finally { UnityEngine.Time.inFixed = false; }
            }

            Runtime.RunStarts();
            Runtime.Call("Update");
            Runtime.RunInvokes();
            Guard(EcsRuntime.Update);
            Runtime.Call("LateUpdate");
            Guard(ScreenText.BeginGui);
            Runtime.Call("OnGUI");

            Runtime.ProcessDestroys();
            SceneManager.Tick();
            foreach (var a in due) Guard(a);
            context.RunPending();
        }

        public static void Run(int frames, float dt = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        /// <summary>Steps until cond holds (true) or maxFrames passed (false). Paced in real time (up to dt a frame, less when
        /// another thread posts a continuation), so Task.Delay in the game completes within a matching number of frames.</summary>
        public static bool RunUntil(Func<bool> cond, int maxFrames = 600, float dt = 1f / 60f)
        {
            if (cond()) return true;
            for (int i = 0; i < maxFrames; i++)
            {
                Step(dt);
                if (cond()) return true;
                context.WaitForPost(TimeSpan.FromSeconds(dt));
            }
            return false;
        }

        /// <summary>Runs a at the end of the next Step.</summary>
        public static void NextFrame(Action a) => nextFrame.Add(a);

        /// <summary>Live components; by default only on active objects and, for Behaviours, enabled ones.</summary>
        public static IEnumerable<T> Components<T>(bool includeInactive = false) where T : Component
        {
            foreach (var c in Runtime.components.ToArray())
                if (!c.m_Destroyed && c is T t && (includeInactive || (c.m_Go.activeInHierarchy && (!(c is Behaviour b) || b.enabled))))
                    yield return t;
        }

        /// <summary>Invokes a player message by name (private too) if the MonoBehaviour's class has it.</summary>
        public static void SendMessageTo(Component c, string message, params object[] args) => Runtime.Send(c, message, args);

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }
}
