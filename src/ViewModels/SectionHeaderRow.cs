namespace DorlaZo.Mobile.ViewModels;

/// <summary>A group title between quote rows (QuoteRowTemplateSelector picks its template).</summary>
public sealed record SectionHeaderRow(string Title);
