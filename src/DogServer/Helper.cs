/*
 * Turns an ELimitTimeLength into an absolute end time, treating every value other than Forever as
 * a number of seconds from now.
 */
using System;

namespace DogServer
{
    public static class Helper
    {
        /// <summary>
        /// 计算结束时间
        /// </summary>
        /// <param name="limitTimeLength"></param>
        /// <returns></returns>
        public static DateTime GetEndTime(this ELimitTimeLength limitTimeLength)
        {
            // Forever maps to DateTime.MaxValue, so ItemData.InvalidTime stays true for that entry
            // from then on.
            if (limitTimeLength == ELimitTimeLength.Forever) return DateTime.MaxValue;
            return DateTime.Now.AddSeconds((long)limitTimeLength); //加秒数
        }
    }
}
