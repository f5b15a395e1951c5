using System.Collections.Generic;
using Spine;

namespace LansaLix
{
    public static class SkeletonExtensions
    {
        /// <summary>
        /// Adds to bonesFound every bone of the skeleton whose name starts with prefix, in the
        /// skeleton's bone order; the list is not cleared first.
        /// </summary>
        public static void FindBonesWithPrefix(this Skeleton skeleton, List<Bone> bonesFound, string prefix)
        {
            foreach (Bone bone in skeleton.Bones)
            {
                if (bone.Data.Name.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    bonesFound.Add(bone);
                }
            }
        }
    }
}
