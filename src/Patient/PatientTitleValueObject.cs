/*
 * Owned title, always created with the patient and marked required, so it reads back even when
 * both values are null.
 */
namespace Melteria.UserManagement.Patient;

public class PatientTitleValueObject
{
    public Guid? TitleId { get; private set; }
    public string TitleName { get; private set; }

    public static PatientTitleValueObject Create(Guid? titleId, string titleName) => new() { TitleId = titleId, TitleName = titleName };
}
