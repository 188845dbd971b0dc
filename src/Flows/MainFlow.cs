using System.Linq;
using UnityEngine;
using Hcg;
using Water.Items;

namespace Water.Flows
{
    /// <summary>
    /// Main levels: completed once every glass is full; each third of the ink used costs a star, never below one.
    /// </summary>
    public class MainFlow : BaseFlow
    {
        Glass[] glasses = new Glass[0];

        public override void Ready()
        {
            glasses = level.GetComponentsInChildren<Glass>();
        }

        public override bool IsCompleted
        {
            get
            {
                return glasses.Length > 0 && glasses.All(glass => glass.IsFull);
            }
        }

        public override int GetStarReceived()
        {
            float ink = level.Metadata == null ? 0f : level.Metadata.data.ink;
            float used = ink <= 0f ? 0f : DrawController.Instance.InkUsed / ink;
            return Mathf.Max(1, 3 - Mathf.FloorToInt(used * 3f));
        }

        public void LogFailureEvent()
        {
            Tracker.Instance.Log("player.failLevel", Tracker.PayloadBasic(), AppController.PayloadFail(GameController.Instance.CurrentLevel));
        }
    }
}
