// Stand-in for Unity's build scene list (engine host): scene builders by name, run by SceneManager.LoadSceneAsync.
using System;
using System.Collections.Generic;

namespace Host
{
    public static partial class Scenes
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();

        /// <summary>build creates the scene's objects (they belong to that scene); registering a name again replaces it. Kept across boots.</summary>
        public static void Register(string name, Action build) => builders[name] = build;

        internal static Action Get(string name) => builders.TryGetValue(name, out var b) ? b : null;
    }
}
