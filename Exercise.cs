/*
 * Holds one exercise summary as independent settable values; no property checks its input or is
 * derived from another, so any consistency between the counts rests with the code that fills it.
 */
using System;

namespace Elmefen.Steward.Windows
{
    class Exercise
    {
        /// <summary>
        /// A Byte, so the day count ranges from 0 to 255.
        /// </summary>
        private Byte _Days;
        /// <summary>
        /// 运动天数。
        /// </summary>
        public Byte Days
        {
            get { return _Days; }
            set { _Days = value; }
        }
        /// <summary>
        /// Step counts and distance are Int32, so they cannot exceed 2,147,483,647.
        /// </summary>
        private Int32 _TotalSteps;
        /// <summary>
        /// 运动步数。
        /// </summary>
        public Int32 TotalSteps
        {
            get { return _TotalSteps; }
            set { _TotalSteps = value; }
        }
        private Int32 _RunningSteps;
        /// <summary>
        /// 跑步步数
        /// </summary>
        public Int32 RunningSteps
        {
            get { return _RunningSteps; }
            set { _RunningSteps = value; }
        }
        private Double _Calorie;
        /// <summary>
        /// 消耗卡路里。
        /// </summary>
        public Double Calorie
        {
            get { return _Calorie; }
            set { _Calorie = value; }
        }
        private Int32 _Distance;
        /// <summary>
        /// 运动距离
        /// </summary>
        public Int32 Distance
        {
            get { return _Distance; }
            set { _Distance = value; }
        }
        /// <summary>
        /// A TimeSpan keeps the whole duration, from days down to fractions of a second, in one
        /// value.
        /// </summary>
        private TimeSpan _TimeSpan;
        /// <summary>
        /// 运动时间
        /// </summary>
        public TimeSpan TimeSpan
        {
            get { return _TimeSpan; }
            set { _TimeSpan = value; }
        }
        private Double _Rate;
        /// <summary>
        /// 达标率
        /// </summary>
        public Double Rate
        {
            get { return _Rate; }
            set { _Rate = value; }
        }
        /// <summary>
        /// An Int16, so pace ranges from -32,768 to 32,767.
        /// </summary>
        private Int16 _Speed;
        /// <summary>
        /// 步速
        /// </summary>
        public Int16 Speed
        {
            get { return _Speed; }
            set { _Speed = value; }
        }
        /// <summary>
        /// A Double like Calorie and Rate, so fractional values are kept exactly as assigned.
        /// </summary>
        private Double _Battery;
        /// <summary>
        /// 电量
        /// </summary>
        public Double Battery
        {
            get { return _Battery; }
            set { _Battery = value; }
        }
    }
}
