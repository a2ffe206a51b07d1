/*
 * Defines an internal enum with two kinds of pull.
 */
namespace CraftFromContainerGroups
{
    internal enum PullKind
    {
        /// <summary>
        /// Zero, so an unset PullKind defaults to Crafting.
        /// </summary>
        Crafting = 0,
        Building = 1
    }
}
