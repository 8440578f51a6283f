/*
 * Creates and checks trial keys of the form yyyyMMdd-NNNNNNNNNNN-L. The number encodes the product
 * of two primes multiplied by the number of days from a fixed epoch to the expiry date.
 * MakeTrialKey splits that number into an 11-digit quotient and a letter remainder, the same way
 * Userkey does. SplitTrialKey reverses this, divides out the days recomputed from the date in the
 * key, and asks Userkey.GetPrimeNumber for the second prime. IsTrialKey and GetTrialDays are both
 * built on SplitTrialKey.
 */
using System;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public partial class Func
        {
            public class TrialKey
            {
                /// <summary>
                /// Tick count of the fixed epoch from which days are counted, both when building
                /// and when checking a key.
                /// </summary>
                private const long DATETIME_BASE = 611257536000000000;

                public static string MakeTrialKey(long basenumber, long primenumber, DateTime limitDate)
                {
                    if (!GARNOVO.Func.Userkey.IsPrime(basenumber) || !GARNOVO.Func.Userkey.IsPrime(primenumber)) return string.Empty;

                    DateTime zeroDate = new DateTime(DATETIME_BASE);
                    long days = (limitDate - zeroDate).Days;
                    long bxp = basenumber * primenumber;
                    // Example: base 7, prime 11 and 1000 days give s 77000, pre 2961 and post 14,
                    // which is the letter 'O'. The key then ends in "-00000002961-O".
                    long s = bxp * days;
                    long pre = s / Userkey.ALPHABET_CNT;            // 11桁の数字にしたいので、ALPHABET_CNTで割る
                    long post = s % Userkey.ALPHABET_CNT;           // 末尾の文字列を作る
                    char chrpost = Convert.ToChar(post + Userkey.ALPHABET_ASC);          // 余りの値を"A"に加えてアルファベットにする

                    // The number is padded to at least 11 digits. A larger pre makes a longer key,
                    // which SplitTrialKey's pattern rejects.
                    string trialkey = string.Format("{0}-{1:00000000000}-{2}",
                        limitDate.ToString("yyyyMMdd"),
                        pre,
                        chrpost);

                    return trialkey;
                }

                public static bool IsTrialKey(string trialkey, long basenumber)
                {
                    DateTime dt;
                    long prime;

                    return SplitTrialKey(trialkey, basenumber, out prime, out dt);
                }

                public static long GetTrialDays(string trialkey, long basenumber, DateTime checkDate)
                {
                    long ret = -1;
                    DateTime limitDate;
                    long p;

                    if (!SplitTrialKey(trialkey, basenumber, out p, out limitDate)) return ret;

                    // Returns -1 when the key does not validate. Otherwise it is the whole days
                    // from checkDate to the expiry, negative once checkDate is later.
                    ret = ( limitDate - checkDate).Days;

                    return ret;
                }

                /// <summary>
                /// 体験版キーの有効性を確認する
                /// </summary>
                public static bool SplitTrialKey(string trialkey, long basenumber, out long primenumber, out DateTime limitDate)
                {
                    bool flag = false;
                    limitDate = new DateTime();
                    primenumber = 0;

                    try
                    {
                        // The format is checked first, and anything else returns false before
                        // parsing.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(trialkey, @"^\d{8}-\d{11}-[A-Z]$")) return flag;

                        // 分解
                        string[] separate = trialkey.Split('-');

                        string lim = separate[0];
                        // 長い数字を取得する
                        long longstr = long.Parse(separate[1]);
                        // 末尾の文字
                        char ch = Convert.ToChar(separate[2]);

                        // The date is parsed at midnight and the days are recomputed with GetDays.
                        // A key whose date part has been changed therefore no longer divides
                        // evenly below.
                        limitDate = DateTime.ParseExact(lim, "yyyyMMdd", null);
                        long d = GetDays(limitDate);

                        // 末尾の文字をInt32に変換する
                        long chs = (Convert.ToInt64(ch) - Userkey.ALPHABET_ASC);

                        // ( longstr * 26 ) + chs
                        long s = (longstr * Userkey.ALPHABET_CNT) + chs;
                        // Continuing the example: 2961 * 26 + 14 = 77000, which divides by 1000
                        // days to leave 77, and GetPrimeNumber(7, 77) returns 11. A date equal to
                        // the epoch makes d zero; the modulo then throws, and the catch returns
                        // false.
                        if (s % d != 0) return flag;

                        long bxp = s / d;
                        primenumber = GARNOVO.Func.Userkey.GetPrimeNumber(basenumber, bxp);

                        // A 0 from GetPrimeNumber means there is no prime cofactor, so the key is
                        // rejected.
                        if (primenumber != 0) flag = true;
                    }
                    catch(Exception ex)
                    {
                        // On any exception both outputs are reset to their empty values.
                        System.Diagnostics.Debug.Print(ex.Message);
                        limitDate = new DateTime();
                        primenumber = 0;
                    }

                    return flag;
                }

                private static long GetDays(DateTime limitDate)
                {
                    DateTime zeroDate = new DateTime(DATETIME_BASE);
                    long days = (limitDate - zeroDate).Days;
                    return days;
                }
            }
        }
    }
}
