// Stands in for Blazorise's Margin: Margin.Is2.FromRight gives Bootstrap's "me-2" class.
namespace Blazorise
{
    public class Margin
    {
        private readonly string size;
        private readonly string side;

        private Margin(string size, string side)
        {
            this.size = size;
            this.side = side;
        }

        public static Margin Is2 { get; } = new Margin("2", "");

        public Margin FromRight => new Margin(size, "e");

        public override string ToString() => $"m{side}-{size}";
    }
}
