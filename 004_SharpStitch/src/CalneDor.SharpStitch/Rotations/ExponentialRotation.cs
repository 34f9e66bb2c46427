using System;
using ComponentOwl.Core;

namespace CalneDor.SharpStitch {
    /// <summary>
    /// Defines the rotation by a rotation vector (exponential map). This class, as well as the
    /// <see cref="CalneDor.SharpStitch.EulerRotation"/> class, defines an
    /// exact mapping between the 3-dimensional manifold of all 3D rotation matrices
    /// from <see cref="CalneDor.SharpStitch.Matrix"/> and the range of angles
    /// <see cref="CalneDor.SharpStitch.Matrix"/>.
    /// </summary>
    public sealed class ExponentialRotation : Rotation {
        // R1, R2, R3 the three rotation parameters.
        private double
            r1,
            r2,
            r3;
        #region Parameters
        /// <summary>
        /// R1 rotation parameter. Its value may be in range <c>[0.0f, +inf]</c>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">When setting the angle to
        /// a negative number.</exception>
        public double R1 {
            get { return r1; }
            set {
                Checks.CheckTrue(value >= 0.0, "value");
                this.r1 = value;
            }
        }
        /// <summary>
        /// R2 rotation paramter. Its value may be in range <c>[0.0f, +inf]</c>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">When setting the angle to
        /// a negative number.</exception>
        public double R2 {
            get { return r2; }
            set {
                Checks.CheckTrue(value >= 0.0, "value");
                this.r2 = value;
            }
        }
        /// <summary>
        /// R3 rotation parameter. Its value may be in range <c>[0.0f, +inf]</c>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">When setting the angle to
        /// a negative number.</exception>
        public double R3 {
            get { return r3; }
            set {
                Checks.CheckTrue(value >= 0.0, "value");
                this.r3 = value;
            }
        }
        #endregion Parameters
        #region Constructors
        /// <summary>
        /// Creates a new default rotation with R1, R2, and R3 all being zero.
        /// </summary>
        public ExponentialRotation()
            : this(0.0, 0.0, 0.0) {
        }
        /// <summary>
        /// Constructs a fully identified exponential rotation from its rotation
        /// vector axis components <paramref name="a"/>, <paramref name="p"/>, and
        /// <paramref name="x"/>.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="p"></param>
        /// <param name="x"></param>
        /// <exception cref="ArgumentOutOfRangeException">When any of the arguments
        /// is outside of its allowed range.</exception>
        public ExponentialRotation(double a, double p, double x) {
            Checks.CheckDouble(a, "a");
            Checks.CheckDouble(p, "p");
            Checks.CheckDouble(x, "x");

            this.r1 = a;
            this.r2 = p;
            this.r3 = x;
        }
        #endregion Constructors
        #region Exponential rotation matrix inquiry

        /// <summary>
        /// Given the rotation matrix <paramref name="R"/> this method returns the equivalent
        /// rotation vector.
        /// </summary>
        /// <param name="R">The rotation matrix.</param>
        /// <param name="r1">(out) returns R1 rotation parameter.</param>
        /// <param name="r2">(out) returns R2 rotation parameter.</param>
        /// <param name="r3">(out) returns R3 rotation parameter.</param>
        public static void GetRotationVector(Matrix R, out double r1, out double r2, out double r3) {
            // cos(theta) = (trace - 1) / 2 for a rotation matrix. The clamp keeps rounding from
            // pushing the argument outside [-1, 1], where Acos returns NaN. For the identity,
            // trace 3 gives 1 and theta 0.
            double theta = Math.Acos(Math.Min(Math.Max((R.Trace() - 1) / 2, -1.0), 1.0));
            double x, y, z;
            // Acos returns a value in [0, PI], so this holds theta itself, not its sine.
            double sintheta = Math.Abs(theta);

            // Near zero angle the axis is undefined, and the zero vector stands for the identity.
            if (sintheta < MathNet.Numerics.Precision.DoublePrecision) {
                x = 0.0;
                y = 0.0;
                z = 0.0;
            } else if (Math.Abs(theta - Math.PI) < MathNet.Numerics.Precision.DoublePrecision) {
                //R = exp(PI*Uhat) = I + 2 * Uhat.^2
                //u * u' = 0.5*(R + I)
                Matrix u = R.Add(Matrix.Identity).Multiply(0.5f);

                // M12 = x*y and M13 = x*z. Taking x positive, their signs give the signs of y and
                // z. Flipping the whole axis at PI yields the same rotation, so fixing x is
                // allowed.
                if (u.M12 >= 0.0f) {
                    if (u.M13 >= 0.0f) {
                        x = +1.0f;
                        y = +1.0f;
                        z = +1.0f;
                    } else {
                        x = +1.0f;
                        y = +1.0f;
                        z = -1.0f;
                    }
                } else {
                    if (u.M13 >= 0.0f) {
                        x = +1.0f;
                        y = -1.0f;
                        z = +1.0f;
                    } else {
                        x = +1.0f;
                        y = -1.0f;
                        z = -1.0f;
                    }
                }

                // The Max guards Sqrt against small negative diagonals left by rounding.
                x *= Math.Sqrt(Math.Max(u.M11, 0.0));
                y *= Math.Sqrt(Math.Max(u.M22, 0.0));
                z *= Math.Sqrt(Math.Max(u.M33, 0.0));
            } else {
                // R - R' equals 2*sin(theta) times the skew matrix of the unit axis, and f divides
                // that factor out. For 90 degrees about z, M21 - M12 = 2, f = 0.5 and z = 1.
                double f = 1.0f / (2.0f * Math.Sin(theta));

                x = (R.M32 - R.M23) * f;
                y = (R.M13 - R.M31) * f;
                z = (R.M21 - R.M12) * f;
            }

            // The result is the unit axis scaled by the angle in radians.
            EncodeRotationVector(x, y, z, theta, out r1, out r2, out r3);
        }

        /// <summary>
        /// Creates rotation matrix from specified parameters <paramref name="r1"/>,
        /// <paramref name="r2"/>, and <paramref name="r3"/>.
        /// </summary>
        /// <param name="r1">R1 rotation matrix parameter.</param>
        /// <param name="r2">R2 rotation matrix parameter.</param>
        /// <param name="r3">R3 rotation matrix parameter.</param>
        /// <returns></returns>
        public static Matrix GetRotationMatrix(double r1, double r2, double r3) {
            double x, y, z, theta;

            // Decoding reduces the angle to [0, PI] and returns a unit axis.
            DecodeRotationVector(r1, r2, r3, out x, out y, out z, out theta);

            double sin = Math.Abs(theta);

            if (sin < MathNet.Numerics.Precision.DoublePrecision) {
                return Matrix.Identity;
            } else {
                // u is the skew-symmetric cross-product matrix of the unit axis.
                Matrix u = new Matrix();

                u.M11 = 0.0;
                u.M12 = -z;
                u.M13 = y;

                u.M21 = z;
                u.M22 = 0.0;
                u.M23 = -x;

                u.M31 = -y;
                u.M32 = x;
                u.M33 = 0.0;

                Matrix result = Matrix.Identity;

                // This is Rodrigues' formula, R = I + sin(theta)*U + (1 - cos(theta))*U^2.
                result = result.Add(u.Multiply(Math.Sin(theta)));
                result = result.Add(u.Multiply(u).Multiply(1.0 - Math.Cos(theta)));

                return result;
            }
        }
        /// <summary>
        /// Returns inverse rotation matrix for specified rotation parameters as
        /// <paramref name="r1"/>, <paramref name="r2"/>, and <paramref name="r3"/>.
        /// </summary>
        /// <param name="r1">R1 rotation matrix parameter.</param>
        /// <param name="r2">R2 rotation matrix parameter.</param>
        /// <param name="r3">R3 rotation matrix parameter.</param>
        /// <returns></returns>
        public static Matrix GetRotationMatrixInverse(double r1, double r2, double r3) {
            // A rotation matrix is orthogonal, so its transpose is its inverse.
            return GetRotationMatrix(r1, r2, r3).Transpose();
        }
        public static Matrix GetRotationMatrixD1(double r1, double r2, double r3) {
            Matrix R = GetRotationMatrix(r1, r2, r3);
            // J is the generator of rotation about x. R*J is the derivative for a small extra
            // rotation about x applied on the right of R. D2 and D3 do the same for y and z.
            Matrix J = new Matrix(
                0, 0, 0,
                0, 0, -1,
                0, 1, 0);

            return R.Multiply(J);
        }
        public static Matrix GetRotationMatrixD2(double r1, double r2, double r3) {
            Matrix R = GetRotationMatrix(r1, r2, r3);
            Matrix J = new Matrix(
                0, 0, 1,
                0, 0, 0,
                -1, 0, 0);

            return R.Multiply(J);
        }
        public static Matrix GetRotationMatrixD3(double r1, double r2, double r3) {
            Matrix R = GetRotationMatrix(r1, r2, r3);
            Matrix J = new Matrix(
                0, -1, 0,
                1, 0, 0,
                0, 0, 0);

            return R.Multiply(J);
        }

        public static void EncodeRotationVector(double x, double y, double z, double theta, out double r1, out double r2, out double r3) {
            // The length of (r1, r2, r3) equals theta when (x, y, z) is a unit vector.
            r1 = x * theta;
            r2 = y * theta;
            r3 = z * theta;
        }

        public static void DecodeRotationVector(double r1, double r2, double r3, out double x, out double y, out double z, out double theta) {
            theta = Math.Sqrt(r1 * r1 + r2 * r2 + r3 * r3);
            double sintheta = Math.Abs(theta);

            if (sintheta >= MathNet.Numerics.Precision.DoublePrecision) {
                // The angle is reduced modulo 2*PI and the vector is rescaled to the reduced
                // length. A length of 7 becomes about 0.717, so t is about 0.102.
                if (theta > Math.PI * 2) {
                    theta = theta % (Math.PI * 2);

                    double t = theta / sintheta;

                    r1 *= t;
                    r2 *= t;
                    r3 *= t;
                }

                // Rotating by theta in (PI, 2*PI) equals rotating by 2*PI - theta about the
                // opposite axis. A negative t flips the vector and shrinks it. For theta = 4, t is
                // about -0.571, giving length 2.283.
                if (theta > Math.PI) {
                    double t = theta;

                    theta = Math.PI * 2 - theta;
                    t = 1.0f - (Math.PI * 2) / t;

                    r1 *= t;
                    r2 *= t;
                    r3 *= t;
                }

                // Dividing by the reduced angle leaves a unit axis.
                x = r1 / theta;
                y = r2 / theta;
                z = r3 / theta;
            } else {
                x = 0.0;
                y = 0.0;
                z = 0.0;
            }
        }
        /// <summary>
        /// Overridden implementation that returns 3x3 rotation matrix from this rotation.
        /// </summary>
        /// <returns></returns>
        public override Matrix GetRotationMatrix() {
            return ExponentialRotation.GetRotationMatrix(this.r1, this.r2, this.r3);
        }
        /// <summary>
        /// Overridden implementation that returns inverse 3x3 rotation matrix from this rotation.
        /// </summary>
        /// <returns></returns>
        public override Matrix GetRotationMatrixInverse() {
            return ExponentialRotation.GetRotationMatrixInverse(this.r1, this.r2, this.r3);
        }
        #endregion Exponential rotation matrix inquiry
    }
}
