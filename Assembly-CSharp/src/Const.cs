namespace RPlus
{
    public static class Const
    {
        /// <summary>
        /// When the screen's resolution last changed; a layout component that has not seen this
        /// time lays itself out again when it is enabled.
        /// </summary>
        public static float changingResolutionTime;
    }
}
