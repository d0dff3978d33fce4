/*
 * Stores a coffin pose as a position and a 3x3 rotation in twelve doubles, with step sizes for
 * nudging it, and round-trips it through a pipe-separated text line. IsValid is the shared gate:
 * Move, Rotate and Serialize check it first, and TryRead runs it on every parsed profile, so edits
 * start only from a valid profile and no invalid one is written or read back. Parsing uses its own
 * strict number reader rather than double.Parse. An exact match of the stored author text skips
 * parsing and yields the defaults.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZenneLor
{
    internal sealed class CoffinPoseProfile
    {
        internal const string PoseName = "a_Unfathomable_vamppack2";
        internal const ulong PoseInstance = 3674770306775362297UL;
        internal const string AuthorProfile = "CPC1|32FF681FCE7FAAF9|0|0|0|8.94069671630859E-08|-1.86264514923096E-09|-1|0.069756470620632172|0.99756407737731934|7.45058059692383E-09|0.99756401777267456|-0.069756470620632172|1.49011611938477E-07|0.01|1";
        /// <summary>
        /// Indexes 0 to 2 hold the position; 3 to 5, 6 to 8 and 9 to 11 hold the three rows of the
        /// rotation matrix, as IsValid and Rotate treat them.
        /// </summary>
        internal double[] Values = new double[12];
        internal double MoveStep = 0.01;
        /// <summary>
        /// Degrees: Rotate converts it with PI / 180, so the default turns one degree per call.
        /// </summary>
        internal double TurnStep = 1.0;

        internal static CoffinPoseProfile Default()
        {
            CoffinPoseProfile p = new CoffinPoseProfile();
            p.Values[0] = 0;
            p.Values[1] = 0;
            p.Values[2] = 0;
            p.Values[3] = 8.94069671630859E-08;
            p.Values[4] = -1.86264514923096E-09;
            p.Values[5] = -1.0;
            p.Values[6] = 0.069756470620632172;
            p.Values[7] = 0.99756407737731934;
            p.Values[8] = 7.45058059692383E-09;
            p.Values[9] = 0.99756401777267456;
            p.Values[10] = -0.069756470620632172;
            p.Values[11] = 1.49011611938477E-07;
            return p;
        }

        /// <summary>
        /// Clones the array rather than sharing it, so Move or Rotate on the copy leaves this
        /// profile unchanged.
        /// </summary>
        internal CoffinPoseProfile Copy()
        {
            CoffinPoseProfile p = new CoffinPoseProfile();
            Array.Copy(Values, p.Values, 12);
            p.MoveStep = MoveStep;
            p.TurnStep = TurnStep;
            return p;
        }

        private static bool Finite(double n)
        {
            return !double.IsNaN(n) && !double.IsInfinity(n);
        }

        /// <summary>
        /// Accepts positions up to 20 in magnitude, rotation entries up to 1.001, MoveStep in
        /// 0.0001..1 and TurnStep in 0.01..180 degrees. Each rotation row must then have squared
        /// length within 0.002 of 1, and each pair of rows a dot product within 0.002 of 0.
        /// </summary>
        internal bool IsValid()
        {
            if (Values == null || Values.Length != 12 || !Finite(MoveStep) || !Finite(TurnStep) ||
                MoveStep < 0.0001 || MoveStep > 1.0 || TurnStep < 0.01 || TurnStep > 180.0)
            {
                return false;
            }
            for (int i = 0; i < 12; i++)
            {
                if (!Finite(Values[i]) || Math.Abs(Values[i]) > (i < 3 ? 20.0 : 1.001))
                {
                    return false;
                }
            }
            // Row starts are 3, 6 and 9, and the inner loop pairs each row only with later rows,
            // so the pairs 3-6, 3-9 and 6-9 are each tested once.
            for (int row = 3; row <= 9; row += 3)
            {
                double length = 0;
                for (int axis = 0; axis < 3; axis++)
                {
                    length += Values[row + axis] * Values[row + axis];
                }
                if (Math.Abs(length - 1.0) > 0.002)
                {
                    return false;
                }
                for (int other = row + 3; other <= 9; other += 3)
                {
                    double dot = 0;
                    for (int axis = 0; axis < 3; axis++)
                    {
                        dot += Values[row + axis] * Values[other + axis];
                    }
                    if (Math.Abs(dot) > 0.002)
                    {
                        return false;
                    }
                }
            }
            // This is the cross product of rows 3 and 6 dotted with row 9, the matrix determinant;
            // an orthonormal matrix gives +1 or -1, so the 0.998 floor rejects mirrored bases.
            // With the defaults, rows (0,0,-1) and (0.0698,0.9976,0) cross to (0.9976,-0.0698,0),
            // and dotting that with row 9 (0.9976,-0.0698,0) gives about 0.9951 + 0.0049 = 1.
            double det = (Values[4] * Values[8] - Values[5] * Values[7]) * Values[9] +
                         (Values[5] * Values[6] - Values[3] * Values[8]) * Values[10] +
                         (Values[3] * Values[7] - Values[4] * Values[6]) * Values[11];
            return det > 0.998;
        }

        /// <summary>
        /// Nudges one position coordinate by a single MoveStep. For example, with Values[0] =
        /// 19.995 and MoveStep 0.01, sign +1 gives 20.005, which exceeds 20, so the value stays
        /// unchanged and false is returned.
        /// </summary>
        internal bool Move(int axis, int sign)
        {
            if (axis < 0 || axis > 2 || (sign != -1 && sign != 1) || !IsValid())
            {
                return false;
            }
            double moved = Values[axis] + MoveStep * sign;
            if (!Finite(moved) || Math.Abs(moved) > 20.0)
            {
                return false;
            }
            Values[axis] = moved;
            return true;
        }

        internal bool Rotate(int axis, int sign)
        {
            if (axis < 0 || axis > 2 || (sign != -1 && sign != 1) || !IsValid())
            {
                return false;
            }
            // Each call turns by exactly one TurnStep, negated for sign -1; with TurnStep 1 the
            // angle is about 0.01745 radians.
            double angle = sign * TurnStep * Math.PI / 180.0;
            double c = Math.Cos(angle), s = Math.Sin(angle);
            // Every row is rotated the same way about the chosen axis, which keeps the rows
            // orthonormal apart from rounding. Validity is not rechecked after the update, so
            // drift that builds past IsValid's 0.002 tolerance makes later Move, Rotate and
            // Serialize calls refuse.
            for (int k = 3; k <= 9; k += 3)
            {
                double x = Values[k], y = Values[k + 1], z = Values[k + 2];
                if (axis == 0)
                {
                    Values[k + 1] = y * c - z * s;
                    Values[k + 2] = y * s + z * c;
                }
                else if (axis == 1)
                {
                    Values[k] = x * c + z * s;
                    Values[k + 2] = z * c - x * s;
                }
                else
                {
                    Values[k] = x * c - y * s;
                    Values[k + 1] = x * s + y * c;
                }
            }
            return true;
        }

        internal string Serialize()
        {
            if (!IsValid())
            {
                throw new InvalidOperationException("Invalid coffin pose profile");
            }
            // The two header fields, twelve values and two steps make the sixteen fields TryRead
            // demands. The "R" format with the invariant culture gives a dot decimal separator and
            // an optional E exponent, both of which TryStoredNumber accepts.
            StringBuilder text = new StringBuilder("CPC1|32FF681FCE7FAAF9");
            for (int i = 0; i < Values.Length; i++)
            {
                text.Append('|').Append(Values[i].ToString("R", CultureInfo.InvariantCulture));
            }
            text.Append('|').Append(MoveStep.ToString("R", CultureInfo.InvariantCulture));
            text.Append('|').Append(TurnStep.ToString("R", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        internal static bool TryRead(string text, out CoffinPoseProfile result)
        {
            result = null;
            // The exact author text short-circuits to Default before the length and format checks,
            // so it never goes through TryStoredNumber.
            if (text == AuthorProfile)
            {
                result = Default();
                return true;
            }
            if (string.IsNullOrEmpty(text) || text.Length > 1024)
            {
                return false;
            }
            string[] p = text.Split('|');
            if (p.Length != 16 || p[0] != "CPC1" || p[1] != "32FF681FCE7FAAF9")
            {
                return false;
            }
            CoffinPoseProfile parsed = new CoffinPoseProfile();
            // Fields 2 to 13 fill Values, field 14 is MoveStep and field 15 is TurnStep. The first
            // unparsable field aborts with result still null.
            for (int i = 0; i < 14; i++)
            {
                double n;
                if (!TryStoredNumber(p[i + 2], out n))
                {
                    return false;
                }
                if (i < 12)
                {
                    parsed.Values[i] = n;
                }
                else if (i == 12)
                {
                    parsed.MoveStep = n;
                }
                else
                {
                    parsed.TurnStep = n;
                }
            }
            // Parsed numbers are only syntactically checked, so the geometric rules decide whether
            // the profile is accepted.
            if (!parsed.IsValid())
            {
                return false;
            }
            result = parsed;
            return true;
        }

        /// <summary>
        /// Accepts an optional sign, digits with at most one decimal point, and an optional
        /// exponent with its own sign, and nothing else. Spaces, NaN, Infinity, thousands
        /// separators and trailing text all fail, because the whole string must be consumed.
        /// </summary>
        private static bool TryStoredNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrEmpty(text) || text.Length > 64)
            {
                return false;
            }
            int i = 0;
            int sign = 1;
            if (text[i] == '-' || text[i] == '+')
            {
                if (text[i++] == '-')
                {
                    sign = -1;
                }
            }
            double mantissa = 0;
            int digits = 0, fraction = 0;
            bool decimalPoint = false;
            while (i < text.Length)
            {
                char c = text[i];
                if (c >= '0' && c <= '9')
                {
                    // All digits, before and after the point, build one integer mantissa, while
                    // fraction counts only those after the point. At least one digit is required,
                    // so "." or "-" alone fails while ".5" and "5." pass.
                    mantissa = mantissa * 10.0 + (c - '0');
                    digits++;
                    if (decimalPoint)
                    {
                        fraction++;
                    }
                    i++;
                }
                else if (c == '.' && !decimalPoint)
                {
                    decimalPoint = true;
                    i++;
                }
                else
                {
                    break;
                }
            }
            if (digits == 0)
            {
                return false;
            }
            int exponent = 0;
            int exponentSign = 1;
            if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
            {
                i++;
                if (i < text.Length && (text[i] == '-' || text[i] == '+'))
                {
                    if (text[i++] == '-')
                    {
                        exponentSign = -1;
                    }
                }
                int exponentStart = i;
                while (i < text.Length && text[i] >= '0' && text[i] <= '9')
                {
                    exponent = exponent * 10 + text[i++] - '0';
                    // Capping the exponent at 400 keeps the int from overflowing on long digit
                    // runs.
                    if (exponent > 400)
                    {
                        return false;
                    }
                }
                // An exponent marker with no digits after it, as in "1e" or "1e+", is rejected.
                if (i == exponentStart)
                {
                    return false;
                }
            }
            if (i != text.Length)
            {
                return false;
            }
            // Worked through for "8.94069671630859E-08": mantissa 894069671630859, fraction 14 and
            // exponent -8 give scale -22, so the value is 894069671630859 × 10^-22.
            int scale = exponent * exponentSign - fraction;
            // A zero mantissa skips scaling, so "0e300" is simply 0. Otherwise a scale above 308
            // fails outright, and scales below -308 are applied in steps of 1e-308, so Math.Pow is
            // never asked for a power below 10^-308.
            if (mantissa != 0)
            {
                if (scale > 308)
                {
                    return false;
                }
                while (scale < -308)
                {
                    mantissa *= 1e-308;
                    scale += 308;
                }
                mantissa *= Math.Pow(10.0, scale);
                // A multi-digit mantissa can still overflow near the top of the range; for
                // example, "99e307" would be 9.9e308, which becomes infinity and is rejected here.
                if (!Finite(mantissa))
                {
                    return false;
                }
            }
            value = sign * mantissa;
            return true;
        }
    }
}
