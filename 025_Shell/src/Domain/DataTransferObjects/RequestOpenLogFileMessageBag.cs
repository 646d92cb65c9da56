/*
 * Defines nothing inside, leaving the class name as its entire meaning.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestOpenLogFileMessageBag
    {

    }
}
