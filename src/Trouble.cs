namespace Radio {
    /// <summary>
    /// Why something could not be played. Texts.For and RadioSession.StatusKey give each its words.
    /// </summary>
    public enum Trouble {
        CannotConnect,
        NotAStream,
        Unsupported,
        Refused,
        NoSongs,
    }
}
