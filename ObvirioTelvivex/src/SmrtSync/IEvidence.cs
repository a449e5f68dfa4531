namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Marks the links an ItemEvidence is made of.
    /// </summary>
    interface IEvidence
    {
    }
}
