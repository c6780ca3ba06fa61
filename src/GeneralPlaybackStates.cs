namespace BluOs
{
    /// <summary>
    /// Play button modes sent on an analog join; Stopped is the state the device starts in.
    /// </summary>
    public enum GeneralPlaybackStates
    {
        Stopped = 0,
        Playing = 1,
        Warming = 2
    }
}
