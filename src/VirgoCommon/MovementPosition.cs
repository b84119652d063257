namespace VirgoCommon
{
    /// <summary>
    /// Position of a pin, door or cylinder. The callers name the two end positions several ways;
    /// the names of one end share one value, so a request made with any of them moves the part.
    /// </summary>
    public enum MovementPosition
    {
        Undefined = 0,
        Up = 1,
        UP = Up,
        MVUp = Up,
        Open = Up,
        FORWARD = Up,
        WaferUp = Up,
        Down = 2,
        DOWN = Down,
        MVDown = Down,
        Close = Down,
        REVERSE = Down,
        UpLimit = 3,
        DownLimit = 4,
        Rotation = 5,
    }
}
