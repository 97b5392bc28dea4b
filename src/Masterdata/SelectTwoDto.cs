/*
 * An id of any type plus display text, which starts out null.
 */
namespace Melteria.Masterdata.PagedResultToSelectTwo;

public class SelectTwoDto<T>(T id)
{
    public T Id { get; set; } = id;
    public string Text { get; set; }
}
