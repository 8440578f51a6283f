/*
 * Builds and checks user keys of the form NNNNNNNNNNN-L, which encode the product of two primes.
 * The product divided by 26 is written as an 11-digit number, and the remainder as a letter
 * counted from A. Checking reverses this in GetProductNumber, divides by the known base prime, and
 * accepts the key only if the cofactor is prime. Each lookup reports failure as 0, which is never
 * prime. TrialKey uses the same constants, IsPrime and GetPrimeNumber.
 */
using System;
using System.Collections.Generic;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public partial class Func
        {
            public class Userkey
            {
                /// <summary>
                /// Divisor and letter offset for the trailing letter; remainders 0 to 25 map to A
                /// to Z.
                /// </summary>
                public const int ALPHABET_CNT = 26;
                public const int ALPHABET_ASC = 0x41; // 65 == 'A'


                /// <summary>
                /// ユーザーキーを作る
                /// </summary>
                /// <param name="basenumber">掛け算する左辺のベース数字</param>
                /// <param name="primenumber">掛け算で、右辺のベース数字に乗算される素数</param>
                public static string MakeUserkey(long basenumber, long primenumber)
                {
                    if (!IsPrime(basenumber) || !IsPrime(primenumber)) return string.Empty;

                    // Example: base 7 and prime 11 give s 77, pre 2 and post 25, which is 'Z', so
                    // the key is "00000000002-Z".
                    long s = basenumber * primenumber;      // 掛け算で積を作る
                    long pre = s / ALPHABET_CNT;            // 13桁の文字列にしたいので、ALPHABET_CNTで割る
                    long post = s % ALPHABET_CNT;           // 13桁の文字列の末尾の文字列を作る
                    char chrpost = Convert.ToChar(post + ALPHABET_ASC);          // 余りの値を"A"に加えてアルファベットにする

                    // A product too large for 11 digits of pre gives a longer key, which
                    // GetProductNumber's pattern rejects.
                    string userkey = string.Format("{0:00000000000}-{1}", pre, chrpost);

                    return userkey;
                }

                public static bool IsUserkey(long basenumber, string userkey)
                {
                    bool flag = false;
                    if (GetPrimeNumber(basenumber, userkey) != 0) flag = true;
                    return flag;
                }

                /// <summary>
                /// 掛け算で使用する、素数を取得する。「basenumber * X = userkey」となる Xを返す
                /// </summary>
                public static long GetPrimeNumber(long basenumber, string userkey)
                {
                    long ret = 0;

                    if (!IsPrime(basenumber)) return ret;

                    // 0 here means the key did not match the format.
                    long productNumber = GetProductNumber(userkey);
                    if (productNumber == 0) return ret;

                    long p1 = productNumber / basenumber;
                    long p2 = productNumber % basenumber;
                    // Continuing the example: 77 / 7 = 11 with no remainder, and 11 is prime, so
                    // 11 is returned.
                    if (p2 == 0)
                    {
                        if (IsPrime(p1)) ret = p1;
                    }

                    return ret;
                }

                /// <summary>
                /// prime1 * X = semiPrime となる Xを返す
                /// </summary>
                public static long GetPrimeNumber(long prime1, long semiPrime)
                {
                    long ret = 0;

                    // prime1 is not checked for primality here, and it must be nonzero because it
                    // is the divisor.
                    long p1 = semiPrime / prime1;
                    long p2 = semiPrime % prime1;
                    if (p2 == 0)
                    {
                        if (IsPrime(p1)) ret = p1;
                    }

                    return ret;
                }
                /// <summary>
                /// ユーザーキーから、積の値（２つの素数の掛け算の値）を取得して返す
                /// </summary>
                public static long GetProductNumber(string userkey)
                {

                    // Exactly 11 digits, a hyphen and one capital letter are required; anything
                    // else returns 0.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(userkey, @"^\d{11}-[A-Z]$")) return 0;

                    // 13桁を分解
                    string[] separate = userkey.Split('-');

                    // 長い数字を取得する
                    long longstr = long.Parse(separate[0]);
                    // 末尾の文字
                    char ch = Convert.ToChar(separate[1]);
                    // 末尾の文字をInt32に変換する
                    long chs = (Convert.ToInt64(ch) - ALPHABET_ASC);

                    // ( longstr * 26 ) + chs
                    long productNumber = (longstr * ALPHABET_CNT) + chs;

                    // Example: "00000000002-Z" gives 2 * 26 + 25 = 77.
                    return productNumber;
                }

                /// <summary>
                /// 素数かを判定する
                /// </summary>
                public static bool IsPrime(long value)
                {
                    // Values below 2 are not prime, so 0 and negative values return false.
                    if (value < 2) return false;

                    if (value == 2) return true;
                    if (value % 2 == 0) return false;

                    // Trial division by every odd number below value, so the time grows linearly
                    // with value.
                    for (long i = 3; i < value; i += 2)
                    {
                        if (value % i == 0)
                        {
                            return false;
                        }
                    }

                    return true;
                }

                /// <summary>
                /// エラトステネスの篩 素数判定手法で使われる手法の一つ
                /// </summary>
                public static List<long> GetPrimeTable(long maxvalue)
                {
                    List<long> list = new List<long>();

                    // b[i] true means i is still a candidate, and indices 0 and 1 stay false.
                    // Example: maxvalue 10 gives 2, 3, 5 and 7.
                    bool[] b = new bool[maxvalue + 1];
                    for (int i = 2; i <= maxvalue; i++) b[i] = true;

                    for (int i = 2; i <= maxvalue; i++)
                    {
                        if (b[i])
                        {
                            list.Add(i);
                            // Multiples of each prime found are struck out, starting at twice that
                            // prime.
                            for (int j = i * 2; j <= maxvalue; j += i)
                            {
                                b[j] = false;
                            }
                        }
                    }

                    return list;
                }
            }
        }
    }
}
