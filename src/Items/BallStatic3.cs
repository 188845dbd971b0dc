/*
 * Item subtype with no members of its own; all its behaviour comes from Item.
 */
using UnityEngine;

namespace Water.Items
{
    public class BallStatic3 : Item { }
}
