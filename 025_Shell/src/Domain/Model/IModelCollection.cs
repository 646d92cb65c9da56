namespace Shell.Domain.Model
{
	/// <summary>
	/// The domain model of the program, built once at start-up.
	/// </summary>
	public interface IModelCollection
	{
	}
}
