// Pelleren.DataAccess: 人民币金额; ToString gives the upper-case amount, e.g. 1234.56 -> 壹仟贰佰叁拾肆元伍角陆分.
using System;

namespace Pelleren.DataAccess
{
    /// <summary>
    /// Wraps one decimal; its sign is used only to prefix 负, and every digit is built from the
    /// absolute value.
    /// </summary>
    public class Money
    {
        private const string Digits = "零壹贰叁肆伍陆柒捌玖";
        private const string Units = " 拾佰仟";
        private decimal value;

        public Money(decimal value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            decimal v = Math.Round(Math.Abs(value), 2, MidpointRounding.AwayFromZero);
            string yuan = decimal.Truncate(v).ToString("0");
            // After rounding to two places, the fraction times 100 is a whole number, e.g. 0.567
            // rounds to 0.57, giving cents = 57.
            int cents = (int)((v - decimal.Truncate(v)) * 100);
            string s = "";
            bool zero = false, inGroup = false;
            for (int i = 0; i < yuan.Length; i++)
            {
                // p is the digit's power of ten: p % 4 picks 拾, 佰 or 仟 within a group, and at each
                // group end 万 or 亿 is added only if that group had a nonzero digit; zeros become
                // one 零 before the next nonzero digit, so 100200.05 gives 壹拾万零贰佰元零伍分.
                int d = yuan[i] - '0', p = yuan.Length - 1 - i;
                if (d == 0)
                    zero = true;
                else
                {
                    if (zero && s != "") s += "零";
                    zero = false;
                    inGroup = true;
                    s += Digits[d] + (p % 4 == 0 ? "" : Units[p % 4].ToString());
                }
                if (p % 4 == 0)
                {
                    if (p > 0 && inGroup) s += p % 8 == 0 ? "亿" : "万";
                    inGroup = false;
                }
            }
            if (s != "") s += "元";
            if (cents == 0)
                s = (s == "" ? "零元" : s) + "整";
            else
            {
                if (cents / 10 > 0) s += Digits[cents / 10] + "角";
                if (cents % 10 > 0) s += (cents / 10 == 0 && s != "" ? "零" : "") + Digits[cents % 10] + "分";
            }
            return (value < 0 ? "负" : "") + s;
        }
    }
}
