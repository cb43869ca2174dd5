namespace InstallWizard.Controls
{
    /// <summary>
    /// The graphic styles used for background in the WizardControl. Each style
    /// relates to a particular use in a wizard as a type of page.
    /// </summary>
    public enum WizardPageStyle
    {
        /// <summary>
        /// The standard blue background.
        /// </summary>
        Standard,
        /// <summary>
        /// The graphic for a welcome page.
        /// </summary>
        Welcome,
        /// <summary>
        /// The graphic for a finish page.
        /// </summary>
        Finish,
        /// <summary>
        /// Graphic is set elsewhere.
        /// </summary>
        Custom
    }
}
