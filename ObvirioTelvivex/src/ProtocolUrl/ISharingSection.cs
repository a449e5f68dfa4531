namespace Obvirio.Telvivex.ProtocolUrl
{
    /// <summary>
    /// Marks one section of a sharing link: a stssync:// list (StsSection) or a section of the
    /// add-in's own link (NativeSection).
    /// </summary>
    interface ISharingSection
    {
    }
}
