/*
 * A bare class with no members and only the implicit default constructor.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestStartDirectUpdateProcedureMessageBag
    {
    }
}
