using System;
namespace PixelLab.Common.Extensions
{

    /// <summary>
    /// Specifies how the transform creation should be done.
    /// Values are powers of two so they can be combined; CreateOrAddAndIgnoreMatrix is 1 | 2 | 8 =
    /// 11 and does not include CombineIntoGroup (4). Default has the same value, so the two names
    /// compare equal.
    /// </summary>
    [Flags]
    public enum TransformCreationMode
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,
        /// <summary>
        /// Create a transform
        /// </summary>
        Create = 1,
        /// <summary>
        /// Add the transform to a group
        /// </summary>
        AddToGroup = 2,
        /// <summary>
        /// Combines both <see cref="Create"/> and <see cref="AddToGroup"/>. If necessary, creates a new group and adds the transform into it.
        /// </summary>
        CombineIntoGroup = 4,
        /// <summary>
        /// Ignores existing identity transforms
        /// </summary>
        IgnoreIdentityMatrix = 8,
        /// <summary>
        /// Same as <see cref="Create"/>, <see cref="AddToGroup"/> and <see cref="IgnoreIdentityMatrix"/>
        /// </summary>
        CreateOrAddAndIgnoreMatrix = Create | AddToGroup | IgnoreIdentityMatrix,
        /// <summary>
        /// Same as <see cref="CreateOrAddAndIgnoreMatrix"/>
        /// </summary>
        Default = CreateOrAddAndIgnoreMatrix

    }
}
