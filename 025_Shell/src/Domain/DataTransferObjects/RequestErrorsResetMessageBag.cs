/*
 * Carries no data, so every instance is indistinguishable from any other.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestErrorsResetMessageBag
    {

    }
}
