using System;
using ComponentOwl.Core;

namespace CalneDor.SharpStitch {
    /// <summary>
    /// Defines the rotation as a product of three rotation around Z, X, and Y axes of the reference
    /// frame, in this exact order. Euler angles describe the relative angles between the three axes.
    /// This class, as well as the <see cref="CalneDor.SharpStitch.ExponentialRotation"/> class, defines an exact mapping
    /// between the 3-dimensional manifold of all 3D rotation matrices from <see cref="CalneDor.SharpStitch.Matrix"/>
    /// and the range of angles <see cref="CalneDor.SharpStitch.Matrix"/>.<para/>
    /// See http://en.wikipedia.org/wiki/Euler_angles .
    /// </summary>
    public sealed class EulerRotation : Rotation {
        #region Angle range constants
        /// <summary>
        /// Minimum value for the yaw angle is <c>0.0</c>.
        /// </summary>
        public const double MinimumAngleYaw = 0.0;
        /// <summary>
        /// Maximum value for the yaw angle is <c>2 * PI</c>.
        /// </summary>
        public const double MaximumAngleYaw = 2 * Math.PI;

        /// <summary>
        /// Minimum value for the pitch angle is <c>-PI / 2</c>.
        /// </summary>
        public const double MinimumAnglePitch = -Math.PI / 2;
        /// <summary>
        /// Maximum value for the pitch angle is <c>PI / 2</c>.
        /// </summary>
        public const double MaximumAnglePitch = +Math.PI / 2;

        /// <summary>
        /// Minimum value for the roll angle is <c>-PI / 2</c>.
        /// </summary>
        public const double MinimumAngleRoll = -Math.PI / 2;
        /// <summary>
        /// Maximum value for the roll angle is <c>+PI / 2</c>.
        /// </summary>
        public const double MaximumAngleRoll = +Math.PI / 2;
        #endregion

        // Yaw, pitch, and roll euler angles.
        private double
            yaw,
            pitch,
            roll;

        /// <summary>
        /// Yaw angle, range is between
        /// <see cref="CalneDor.SharpStitch.EulerRotation.MinimumAngleYaw"/> and
        /// <see cref="CalneDor.SharpStitch.EulerRotation.MaximumAngleYaw"/>, what is between 0 and <c>2 * PI</c>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">When setting the angle beyond
        /// allowed range.</exception>
        public double Yaw {
            get { return yaw; }
            set {
                // The range check runs before the assignment, so a rejected value leaves the
                // stored yaw as it was.
                Checks.CheckDouble(value, EulerRotation.MinimumAngleYaw, EulerRotation.MaximumAngleYaw, "value");
                this.yaw = value;
            }
        }
        /// <summary>
        /// Pitch angle, range is between
        /// <see cref="CalneDor.SharpStitch.EulerRotation.MinimumAnglePitch"/> and
        /// <see cref="CalneDor.SharpStitch.EulerRotation.MaximumAnglePitch"/>, what is between
        /// <c>-PI / 2</c> and <c>PI / 2</c>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">When setting the angle beyond
        /// allowed range.</exception>
        public double Pitch {
            get { return pitch; }
            set {
                // The range check runs before the assignment, so a rejected value leaves the
                // stored pitch as it was.
                Checks.CheckDouble(value, EulerRotation.MinimumAnglePitch, EulerRotation.MaximumAnglePitch, "value");
                this.pitch = value;
            }
        }
        /// <summary>
        /// Roll angle, range is between
        /// <see cref="CalneDor.SharpStitch.EulerRotation.MinimumAngleRoll"/> and
        /// <see cref="CalneDor.SharpStitch.EulerRotation.MaximumAngleRoll"/>, what is between
        /// <c>-PI / 2</c> and <c>PI / 2</c>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">When setting the angle beyond
        /// allowed range.</exception>
        public double Roll {
            get { return roll; }
            set {
                // The range check runs before the assignment, so a rejected value leaves the
                // stored roll as it was.
                Checks.CheckDouble(value, EulerRotation.MinimumAngleRoll, EulerRotation.MaximumAngleRoll, "value");
                this.roll = value;
            }
        }
        /// <summary>
        /// Returns <c>true</c> when this rotations spans identity rotation and
        /// will therefore create no actual transformation of the 3D space.
        /// </summary>
        public bool IsEmpty {
            // The angles are not inspected here; the result depends on how Equals compares this
            // instance with Rotation.Empty.
            get { return this.Equals(Rotation.Empty); }
        }

        #region Constructors
        /// <summary>
        /// Constructs a Euler rotation with all its Euler angles being
        /// 0 and thus having no rotational effect.
        /// </summary>
        public EulerRotation()
            : this(0.0, 0.0, 0.0) {
        }
        /// <summary>
        /// Constructs a fully identified Euler rotation from angles named <paramref name="a"/>,
        /// <paramref name="p"/>, and <paramref name="x"/>.<para/>
        /// These angles respectively represent yaw, pitch, and roll Euler angles.
        /// </summary>
        /// <param name="a">Yaw angle.</param>
        /// <param name="p">Picth angle.</param>
        /// <param name="x">Roll angle.</param>
        /// <exception cref="ArgumentOutOfRangeException">When one of the constructor arguments
        /// is beyond its allowed range.</exception>
        public EulerRotation(double a, double p, double x) {
            // All three angles are validated before any field is written, so a rejected argument
            // leaves no partly built rotation. The names passed here are the ones a range error
            // reports.
            Checks.CheckDouble(a, EulerRotation.MinimumAngleYaw, EulerRotation.MaximumAngleYaw, "a");
            Checks.CheckDouble(p, EulerRotation.MinimumAnglePitch, EulerRotation.MaximumAnglePitch, "p");
            Checks.CheckDouble(x, EulerRotation.MinimumAngleRoll, EulerRotation.MaximumAngleRoll, "x");
            this.yaw = a;
            this.pitch = p;
            this.roll = x;
        }
        #endregion

        #region Euler rotation matrix inquiry
        /// <summary>
        /// Builds the rotation matrix from Euler angles, <paramref name="yaw"/>,
        /// <paramref name="pitch"/>, and <paramref name="roll"/>.
        /// </summary>
        /// <param name="yaw">Yaw angle.</param>
        /// <param name="pitch">Pitch angle.</param>
        /// <param name="roll">Roll angle.</param>
        /// <returns></returns>
        public static Matrix GetRotationMatrix(double yaw, double pitch, double roll) {
            // Each sine and cosine is computed once and reused across the nine entries below.
            double
                cosyaw = Math.Cos(yaw),
                sinyaw = Math.Sin(yaw),
                cospitch = Math.Cos(pitch),
                sinpitch = Math.Sin(pitch),
                cosroll = Math.Cos(roll),
                sinroll = Math.Sin(roll);

            // The nine entries use the Z, X, then Y product from the class summary, in the order
            // the Matrix constructor takes them. Example: yaw = pitch = roll = 0 gives every
            // cosine 1 and every sine 0, so the entries are 1,0,0, 0,1,0, 0,0,1, the identity.
            // Example: pitch = PI/2 makes the eighth entry 1 and zeroes the second, fifth, seventh
            // and ninth, because they carry a cospitch factor.
            return new Matrix(
                cosyaw * cosroll - sinyaw * sinpitch * sinroll,
                -cospitch * sinroll,
                cosroll * sinyaw + cosyaw * sinpitch * sinroll,
                cosyaw * sinroll + cosroll * sinyaw * sinpitch,
                cospitch * cosroll,
                sinyaw * sinroll - cosyaw * cosroll * sinpitch,
                -cospitch * sinyaw,
                sinpitch,
                cosyaw * cospitch
            );
        }
        /// <summary>
        /// Creates inverse rotation matrix from Euler angles given as
        /// <paramref name="yaw"/>, <paramref name="pitch"/>, and <paramref name="roll"/>.
        /// </summary>
        /// <param name="yaw">Yaw angle.</param>
        /// <param name="pitch">Pitch angle.</param>
        /// <param name="roll">Roll angle.</param>
        /// <returns></returns>
        public static Matrix GetRotationMatrixInverse(double yaw, double pitch, double roll) {
            // A rotation matrix is orthogonal, so its transpose is its inverse. This avoids a
            // general matrix inversion and cannot fail on a singular matrix.
            return GetRotationMatrix(yaw, pitch, roll).Transpose();
        }
        /// <summary>
        /// Overridden implementation returning a 3x3 rotation matrix from this Euler angles triplet.
        /// </summary>
        /// <returns></returns>
        public override Matrix GetRotationMatrix() {
            // This delegates to the static overload so both paths share one formula. The matrix is
            // rebuilt from the angles on every call.
            return EulerRotation.GetRotationMatrix(this.yaw, this.pitch, this.roll);
        }
        /// <summary>
        /// Overridden implementation that returns inverse 3x3 rotation matrix from this Euler angles triplet.
        /// </summary>
        /// <returns></returns>
        public override Matrix GetRotationMatrixInverse() {
            // This shares the transpose-based inverse with the static overload.
            return EulerRotation.GetRotationMatrixInverse(this.yaw, this.pitch, this.roll);
        }
        #endregion
    }
}
