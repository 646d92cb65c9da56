/*
 * Memberless class; creating one carries no parameters with the request.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestErrorsMessageBag
    {

    }
}
