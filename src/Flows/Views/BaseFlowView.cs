using UnityEngine;
using Five;

namespace Water.Flows.Views
{
    /// <summary>
    /// The screen of a level class, made from Views/&lt;class&gt;; its Home and Retry buttons go through GameController.
    /// </summary>
    public class BaseFlowView : MonoBehaviour
    {
        public virtual void Initialize()
        {
        }

        public virtual void OnCompleted()
        {
        }

        public virtual void Home()
        {
            SecurePrefs.AddLong(AppController.TkHomePush, 1);
            GameController.Instance.Home();
        }

        public virtual void Retry()
        {
            GameController.Instance.Retry();
        }
    }
}
