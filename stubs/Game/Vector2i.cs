// Stand-in for the game's Vector2i (Valheim): an integer grid position.
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}
