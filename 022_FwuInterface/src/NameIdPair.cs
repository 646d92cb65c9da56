namespace FwuInterface
{
    /// <summary>A numbered name, such as a language of a region.</summary>
    public class NameIdPair
    {
        public NameIdPair(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
    }
}
