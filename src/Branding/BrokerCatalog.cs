namespace DorlaZo.Mobile.Branding
{
    /// <summary>
    /// A broker in the catalog: a code, a name, the two physical addresses
    /// (a gateway the phone may talk to and the MT terminal distinct from
    /// it), an accent colour, and a mark.
    /// </summary>
    public sealed record BrokerEntry(
        string Code,
        string Name,
        string GatewayUrl,
        string TerminalName,
        string Accent,
        string Icon);

    /// <summary>
    /// What a code resolves to: a broker, or a refusal that names the fault.
    /// </summary>
    public sealed record BrokerResolution(BrokerEntry Entry, string? Refusal)
    {
        /// <summary>
        /// Found looks only at Entry; Refusal is not consulted.
        /// </summary>
        public bool Found => Entry != null;
        public static BrokerResolution Of(BrokerEntry entry) => new(entry, null);
        /// <summary>
        /// Entry is null here despite its non-nullable type, so callers must check Found before
        /// reading Entry.
        /// </summary>
        public static BrokerResolution Refused(string sentence) => new(null!, sentence);
    }
}
