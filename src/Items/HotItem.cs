namespace Water.Items
{
    /// <summary>
    /// A falling hot piece; a FlipGlass reacts when one touches it.
    /// </summary>
    public class HotItem : Item { }
}
