/*
 * Signs and verifies Ed25519 signatures using BigInteger arithmetic modulo 2^255 - 19, with curve
 * points held in extended projective coordinates (X, Y, Z, T). Add and Mul do the group
 * arithmetic. Encode and Decode convert between points and the 32-byte compressed form, and
 * HashInt reduces SHA-512 digests modulo the group order L. Sign expands a 32-byte seed into a
 * clamped scalar and a nonce prefix, then derives R and S. Verify decodes A and R, rejects S >= L,
 * and checks that S·B equals R + h·A.
 */
namespace Daltarel.Core.Licensing;

using System.Numerics;
using System.Security.Cryptography;

public static class Ed25519
{
    /// <summary>
    /// Returns false instead of throwing on a wrong length, an undecodable point or an out-of-range
    /// S. h hashes the raw R bytes, the raw key bytes and the message in that order, which must
    /// match the order Sign uses.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != 32 || signature.Length != 64) return false;

        Point a;
        if (Decode(publicKey) is Point pk) a = pk; else return false;
        Point r;
        if (Decode(signature[..32]) is Point rp) r = rp; else return false;
        var s = Le(signature[32..]);
        if (s >= L) return false;                         // неканоническая подпись
        var h = HashInt(signature[..32].ToArray(), publicKey.ToArray(), message.ToArray());
        return Same(Mul(s, B), Add(r, Mul(h, a)));
    }

    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = Mod((-121665) * Inv(121666));
    /// <summary>
    /// 2d mod P is precomputed once for the T1·T2 term of Add.
    /// </summary>
    private static readonly BigInteger D2 = 2 * D % P;
    /// <summary>
    /// 2^((P-1)/4) mod P is a square root of -1. RecoverX multiplies by it when the first candidate
    /// root squares to -u instead of u.
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

    /// <summary>
    /// Affine x = X/Z, y = Y/Z, and T = X·Y/Z. Every point built in this file keeps that relation,
    /// and Add relies on it.
    /// </summary>
    private readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
    /// <summary>
    /// B is built at type initialization from y = 4/5 with the even x root. Static fields
    /// initialize in textual order, so P, D and SqrtM1 must stay declared above it.
    /// </summary>
    private static readonly Point B = BasePoint();

    /// <summary>
    /// C# % keeps the sign of the dividend, so P is added back to land in [0, P); for example -3
    /// becomes P - 3.
    /// </summary>
    private static BigInteger Mod(BigInteger a) => ((a % P) + P) % P;
    /// <summary>
    /// Fermat inverse a^(P-2) mod P; a multiple of P yields 0 rather than an error.
    /// </summary>
    private static BigInteger Inv(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

    private static Point BasePoint()
    {
        var y = Mod(4 * Inv(5));
        var x = RecoverX(y, 0)!.Value;
        return new Point(x, y, 1, Mod(x * y));
    }

    /// <summary>Восстановление x по y из канонического уравнения кривой.</summary>
    private static BigInteger? RecoverX(BigInteger y, int sign)
    {
        if (y >= P) return null;                        // y должен быть в поле
        var yy = y * y % P;
        var u = Mod(yy - 1);
        var v = Mod(D * yy + 1);
        var v3 = v * v % P * v % P;
        // Candidate square root of u/v computed as u·v^3·(u·v^7)^((P-5)/8), which avoids a
        // separate inversion of v.
        var x = u * v3 % P * BigInteger.ModPow(u * v3 % P * v3 % P * v % P, (P - 5) / 8, P) % P;
        var vxx = v * x % P * x % P;
        // If v·x² equals -u, the candidate is off by a factor of sqrt(-1). Any other value means
        // u/v has no square root, so y is not on the curve.
        if (vxx != u)
        {
            if (vxx != Mod(-u)) return null;
            x = x * SqrtM1 % P;
        }
        if (x.IsZero && sign == 1) return null;          // x == 0, а знак не нулевой
        // Picks x or P - x so that the low bit of x matches the requested sign bit.
        if (((int)(x & 1)) != sign) x = P - x;
        return x;
    }

    /// <summary>
    /// One formula for both addition and doubling, which is why Mul can double with Add(p, p).
    /// </summary>
    private static Point Add(Point a, Point b)
    {
        var aa = Mod((a.Y - a.X) * (b.Y - b.X));
        var bb = Mod((a.Y + a.X) * (b.Y + b.X));
        var cc = a.T * D2 % P * b.T % P;
        var dd = a.Z * 2 * b.Z % P;
        var e = Mod(bb - aa);
        var f = Mod(dd - cc);
        var g = Mod(dd + cc);
        var h = Mod(bb + aa);
        return new Point(e * f % P, g * h % P, f * g % P, e * h % P);
    }

    /// <summary>Скалярное умножение методом "дважды-и-сложить"; время
    /// зависит от s, но подпись проверяется, здесь секретов нет.</summary>
    private static Point Mul(BigInteger s, Point p)
    {
        // Starts from the neutral point (0, 1) and scans s from the low bit upward: each set bit
        // adds the current multiple of p, then p doubles. Example: s = 5 (binary 101) gives r = p,
        // then p becomes 4p, then r = 5p. s = 0 returns the neutral point.
        var r = new Point(0, 1, 1, 0);
        for (; s > 0; s >>= 1)
        {
            if (!s.IsEven) r = Add(r, p);
            p = Add(p, p);
        }
        return r;
    }

    /// <summary>Сравнение точек без ToAffine: в одной и той же проекции
    /// s'B == R + hA.  (X1 Z2 == X2 Z1) && (Y1 Z2 == Y2 Z1).</summary>
    private static bool Same(Point a, Point b)
        => Mod(a.X * b.Z - b.X * a.Z).IsZero && Mod(a.Y * b.Z - b.Y * a.Z).IsZero;

    private static BigInteger Le(ReadOnlySpan<byte> b) => new(b, isUnsigned: true, isBigEndian: false);

    /// <summary>Кодирование точки: y в little-endian и старший бит x во
    /// старшем бите последнего байта.</summary>
    private static byte[] Encode(Point p)
    {
        var zi = Inv(p.Z);
        var x = p.X * zi % P;
        var y = p.Y * zi % P;
        var r = new byte[32];
        // y < P < 2^255, so it fits in 32 bytes and leaves the top bit of byte 31 free for the
        // sign of x.
        y.TryWriteBytes(r, out _, isUnsigned: true, isBigEndian: false);
        r[31] |= (byte)(((int)(x & 1)) << 7);
        return r;
    }

    /// <summary>Распаковка 32 байт в точку; null, если точки нет на кривой.</summary>
    private static Point? Decode(ReadOnlySpan<byte> s)
    {
        if (s.Length != 32) return null;
        var b = s.ToArray();
        // The top bit of byte 31 carries the sign of x. It is cleared before reading, so y comes
        // only from the low 255 bits.
        var sign = b[31] >> 7;
        b[31] &= 127;
        var y = Le(b);
        if (RecoverX(y, sign) is not BigInteger x) return null;
        return new Point(x, y, 1, x * y % P);
    }

    private static BigInteger HashInt(params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        foreach (var p in parts) h.AppendData(p);
        // The 64-byte digest is read little-endian and reduced modulo L, giving a scalar in [0,
        // L).
        return Le(h.GetHashAndReset()) % L;
    }

    // --- открытый ключ и подпись ---

    private static (BigInteger Scalar, byte[] Prefix) Expand(ReadOnlySpan<byte> seed)
    {
        var h = SHA512.HashData(seed);
        // Clamping clears the low three bits, making the scalar a multiple of 8, and clears bit
        // 255 while setting bit 254. Only the first 32 hash bytes form the scalar; the last 32 are
        // the nonce prefix.
        h[0] &= 248;
        h[31] &= 127;
        h[31] |= 64;
        return (Le(h.AsSpan(0, 32)), h[32..]);
    }

    /// <summary>32-байтный открытый ключ, соответствующий <paramref name="seed"/>.</summary>
    public static byte[] PublicKey(ReadOnlySpan<byte> seed) => Encode(Mul(Expand(seed).Scalar, B));

    /// <summary>
    /// The nonce comes from the prefix and the message, so the same seed and message always give
    /// the same 64 bytes. S = (r + h·a) mod L is written little-endian after the 32 bytes of R.
    /// </summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> message)
    {
        var (a, prefix) = Expand(seed);
        var ab = Encode(Mul(a, B));
        var body = message.ToArray();
        var rh = HashInt(prefix, body);
        var rb = Encode(Mul(rh, B));
        var h = HashInt(rb, ab, body);
        var s = (rh + h * a) % L;
        var sig = new byte[64];
        rb.CopyTo(sig, 0);
        s.TryWriteBytes(sig.AsSpan(32), out _, isUnsigned: true, isBigEndian: false);
        return sig;
    }
}
