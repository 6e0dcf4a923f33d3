/*
 * Describes one listed ID, either an IP or a device ID, with its first and last times, an end time
 * and a running count of additions. The attributes give each field a display name and an index
 * order, and the two time checks compare the current time with endTime in opposite directions.
 */
using System;
using System.ComponentModel;
using LORMELIN.Attributes;
using LORMELIN.DataBase;
using LORMELIN.Extension.Base;
using LORMELIN.Helper;
using LORMELIN.Languages;
using LORMELIN.LitJson;

namespace DogServer
{
    public class ItemData
    {
        [DisplayName("ID")]
        [Description("可能是IP或设备ID")]
        [Field(index = 1)]
        public string id { get; set; } = "";

        [JsonAttribute(exportString = true)]
        [DisplayName("首次时间")]
        [Field(index = 2)]
        public DateTime firstTime { get; set; } = DateTime.Now;

        [JsonAttribute(exportString = true)]
        [DisplayName("上次时间")]
        [Field(index = 3)]
        public DateTime lastTime { get; set; } = DateTime.Now;

        [JsonAttribute(exportString = true)]
        [DisplayName("结束时间")]
        [Field(index = 4)]
        public DateTime endTime { get; set; } = DateTime.MaxValue;

        [DisplayName("累计次数")]
        [Field(index = 5)]
        public int count { get; set; }

        /// <summary>
        /// ValidTime is true only once endTime has passed, and InvalidTime is its exact opposite;
        /// DataList.Invalid uses InvalidTime to count an entry as still listed.
        /// </summary>
        public bool ValidTime() => DateTime.Now > endTime;
        public bool InvalidTime() => DateTime.Now <= endTime;
    }
}
