namespace PC.WorldView
{
    /// <summary>
    /// Kind of decoration the world decorations generator places; its settings asset keys the
    /// analysis order, caps, sizes and prefabs by it. No code names a value.
    /// </summary>
    public enum EDecorationType
    {
    }
}
