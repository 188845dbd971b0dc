namespace Water.Flows
{
    /// <summary>
    /// The rules of a level class: when a level is completed or failed, and the stars it gives.
    /// </summary>
    public class BaseFlow
    {
        protected LevelController level;

        public virtual void Initialize(LevelController level)
        {
            this.level = level;
        }

        public virtual void Ready()
        {
        }

        public virtual bool IsCompleted
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsFailed
        {
            get
            {
                return false;
            }
        }

        public virtual int GetStarReceived()
        {
            return 0;
        }
    }

    public class DontDropFlow : BaseFlow { }

    public class PreciseFlow : BaseFlow { }

    public class TurnOnFlow : BaseFlow { }

    public class FlipFlow : BaseFlow { }
}
