// Stands in for Unity's coroutine yield instructions (UnityEngine.Coroutine, WaitForEndOfFrame, WaitUntil, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    internal enum CoroutineWait
    {
        None,
        NextFrame,
        EndOfFrame,
        Coroutine
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal CoroutineWait wait;
        internal int waitFrame;
        internal Coroutine waitingOn;
        internal bool done;
        internal bool running;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _time;
        private long _until = -1;

        public WaitForSecondsRealtime(float time)
        {
            _time = time;
        }

        // The wait starts when first checked and rearms once over, as in Unity.
        public override bool keepWaiting
        {
            get
            {
                long now = Stopwatch.GetTimestamp();
                if (_until < 0)
                {
                    _until = now + (long)(_time * Stopwatch.Frequency);
                }
                if (now < _until)
                {
                    return true;
                }
                _until = -1;
                return false;
            }
        }
    }
}
