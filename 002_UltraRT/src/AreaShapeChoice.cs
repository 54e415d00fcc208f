namespace UltraRT
{
    /// <summary>Area light shapes of the light editor menu; the values are LightOverrides.ShapeCode's.</summary>
    internal enum AreaShapeChoice
    {
        Point = 0,
        Sphere = 1,
        Rect = 2,
        Disc = 3,
    }
}
