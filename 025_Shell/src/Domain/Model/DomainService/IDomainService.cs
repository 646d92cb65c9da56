namespace Shell.Domain.Model.DomainService
{
    /// <summary>
    /// Answers the UI's requests, which arrive as mediator message bags.
    /// </summary>
    public interface IDomainService
    {
    }
}
