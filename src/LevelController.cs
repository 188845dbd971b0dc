/*
 * Initialize must be called with a flow before Ready or Update, since both use it. Deserialize
 * loads each item's prefab from AppController.ResourcesItemsPath plus its type, places it at its
 * local position under this object and hands it its data string. Ready clears the run state and
 * then lets the flow prepare. StartSimulation, which DrawController calls once a line is finished,
 * makes Update time the run and poll the flow every frame.
 */
using UnityEngine;
using UnityEngine.Events;
using Five;
using Water.Flows;
using Water.Items;

namespace Water
{
    /// <summary>
    /// Builds a level from its text (a list of items, each made from Items/&lt;type&gt; with its data) and runs its
    /// simulation: onCompleted or onFailed is raised once, when the flow says so.
    /// </summary>
    public class LevelController : SceneSingleton<LevelController>
    {
        BaseFlow flow;
        Metadata metadata;
        bool isSimulated;
        bool isFinished;
        float simulationTime;

        public UnityEvent onCompleted = new UnityEvent();
        public UnityEvent onFailed = new UnityEvent();

        public BaseFlow Flow { get { return flow; } }
        public Metadata Metadata { get { return metadata; } }
        public bool IsSimulated { get { return isSimulated; } }
        public bool IsFinished { get { return isFinished; } }
        public float SimulationTime { get { return simulationTime; } }

        public string ThumbnailPrefix
        {
            get
            {
                // Only main levels use the default thumbnail prefix; other game classes get an
                // empty one.
                return GameController.Instance.CurrentGameClass == "main" ? AppController.DefaultThumbnailPrefix : string.Empty;
            }
        }

        public void Initialize(BaseFlow flow)
        {
            this.flow = flow;
            flow.Initialize(this);
        }

        public void Deserialize(string text)
        {
            LevelData level = JsonUtility.FromJson<LevelData>(text);
            foreach (ItemData itemData in level.items)
            {
                Item item = Instantiate(Resources.Load<Item>(AppController.ResourcesItemsPath + itemData.type));
                item.transform.SetParent(transform);
                item.transform.localPosition = itemData.position;
                item.Deserialize(itemData.data);
                // If several items are Metadata, the last one read wins. If there are none,
                // Metadata stays null and DrawController draws nothing.
                if (item is Metadata)
                {
                    metadata = (Metadata)item;
                }
            }
        }

        public void Ready()
        {
            isSimulated = false;
            isFinished = false;
            simulationTime = 0f;
            flow.Ready();
        }

        public void StartSimulation()
        {
            isSimulated = true;
        }

        public void ResetSimulationTimer()
        {
            // Restarts the time count without stopping the run.
            simulationTime = 0f;
        }

        void Update()
        {
            if (!isSimulated || isFinished)
            {
                return;
            }

            simulationTime += Time.deltaTime;
            // Completion is checked first, so a flow that reports both in the same frame counts as
            // completed. isFinished makes only one event fire per run.
            if (flow.IsCompleted)
            {
                isFinished = true;
                onCompleted.Invoke();
            }
            else if (flow.IsFailed)
            {
                isFinished = true;
                onFailed.Invoke();
            }
        }

        [System.Serializable]
        public struct LevelData
        {
            public ItemData[] items;
        }

        [System.Serializable]
        public struct ItemData
        {
            public string type;
            public Vector2 position;
            public string data;
        }
    }
}
