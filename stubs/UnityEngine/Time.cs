// Stand-in for UnityEngine.Time, and for the engine's player loop (Frames, a stand-in-only
// helper): each step advances the clocks by one fixed step, runs Start, FixedUpdate, the
// rigidbodies, then Update.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Frames
    {
        /// <summary>Exceptions thrown by messages; Unity logs them and goes on, so does this.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine(e);
        }

        /// <summary>Runs steps; afterPhysics runs where the engine sends collisions.</summary>
        public static void Step(int count = 1, Action afterPhysics = null)
        {
            for (int i = 0; i < count; i++)
            {
                float dt = Time.fixedDeltaTime;
                Time.deltaTime = dt;
                Time.time += dt;
                Time.fixedTime += dt;
                foreach (var mb in Live().Where(m => !m.m_started).ToArray())
                {
                    mb.m_started = true;
                    mb.Call("Start");
                }
                foreach (var mb in Live()) mb.Call("FixedUpdate");
                Rigidbody.Integrate(dt);
                afterPhysics?.Invoke();
                foreach (var mb in Live()) mb.Call("Update");
            }
        }

        public static void Run(float seconds, Action afterPhysics = null) =>
            Step((int)Math.Round(seconds / Time.fixedDeltaTime), afterPhysics);

        private static MonoBehaviour[] Live() => MonoBehaviour.s_live.Where(m => m.isActiveAndEnabled).ToArray();
    }
}
