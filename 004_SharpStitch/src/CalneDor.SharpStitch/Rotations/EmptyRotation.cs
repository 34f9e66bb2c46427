/*
 * A rotation that changes nothing, since both its matrix and its inverse are the identity.
 */
namespace CalneDor.SharpStitch {
    public sealed class EmptyRotation : Rotation {
        public override Matrix GetRotationMatrix() {
            return Matrix.Identity;
        }
        public override Matrix GetRotationMatrixInverse() {
            return Matrix.Identity;
        }
    }
}
