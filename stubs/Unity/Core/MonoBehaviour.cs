// Stand-in for UnityEngine.MonoBehaviour: script component with messages and coroutines.
using System.Collections;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableSent;
        internal bool started;
        internal bool retired;
        internal int executionOrder;

        public MonoBehaviour()
        {
            EngineLoop.AddBehaviour(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                return null;
            if (go == null || !go.activeInHierarchy || destroyed)
            {
                // An inactive or destroyed object gets null and a line on standard error here;
                // Unity logs this error through its console.
                System.Console.Error.WriteLine("[Unity] Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.done = true;
        }
    }
}
