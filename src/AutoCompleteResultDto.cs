namespace Melteria;

/// <summary>
/// One autocomplete match: the id and the text to show for it.
/// </summary>
public class AutoCompleteResultDto
{
    public Guid Id { get; set; }
    public string DisplayValue { get; set; }
}
