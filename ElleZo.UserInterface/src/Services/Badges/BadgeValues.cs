namespace ElleZo.UserInterface.Services.Badges
{
    /// <summary>
    /// Set of well-known badge values.
    /// </summary>
    public static class BadgeValues
    {
        /// <summary>
        /// No badge.
        /// </summary>
        /// <value>Gets no badge.</value>
        public static BadgeValue None { get; } = null;

        /// <summary>
        /// Gets a badge that indicates the app is in this state.
        /// </summary>
        public static BadgeValue Connecting { get; } = new BadgeValue
        {
            Value = "activity",
        };

        /// <summary>
        /// Gets a badge that indicates the app is in this state.
        /// </summary>
        public static BadgeValue ConnectingAttentionNeeded { get; } = new BadgeValue
        {
            Value = "attention",
        };

        /// <summary>
        /// Gets a badge that indicates the app is in this state.
        /// </summary>
        public static BadgeValue Connected { get; } = new BadgeValue
        {
            Value = "available",
        };

        /// <summary>
        /// Gets a badge that indicates the app is in this state.
        /// </summary>
        public static BadgeValue ConnectedWithWarnings { get; } = new BadgeValue
        {
            Value = "away",
        };
    }
}
