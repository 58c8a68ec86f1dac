/*
 * Base for loads that run as coroutines. A subclass supplies the steps in GetInstruction and
 * reports progress. LoadOnZeroScene starts those steps once on the zero scene's persistent object,
 * then calls Dispose, which sets isDone.
 */
using System;
using System.Collections;

using UnityExtensions;

namespace OBTAVEL.AssetBundles
{
    public abstract class LoadableObject : IDisposable
    {
        public string identifier;
        public bool isDone { get; protected set; }
        protected bool loadPrepared;
        protected long content_length;

        protected LoadableObject(string identifier)
        {
            this.identifier = identifier;
        }

        public abstract float progress { get; }

        public virtual void Dispose()
        {
            isDone = true;
        }

        protected abstract IEnumerator GetInstruction();

        public bool IsValidURL()
        {
            return identifier.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || identifier.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts the load once, as a coroutine on the zero scene's persistent object.
        /// </summary>
        public void LoadOnZeroScene()
        {
            // Any later call returns here, so one object starts its coroutine at most once.
            if (loadPrepared) { return; }
            loadPrepared = true;
            ApplicationEventAgent.instance.StartCoroutine(LoadAndDispose());
        }

        IEnumerator LoadAndDispose()
        {
            yield return GetInstruction();
            // Dispose is virtual, so a subclass's override also runs here once the instruction's
            // coroutine has ended.
            Dispose();
        }
    }
}
