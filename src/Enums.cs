// One reading of the user's input at a moment in time.
struct InputSample
{
    public double Now;
    public double KeyIdle;
    public double MouseIdle;
    public double ScrollIdle;
    /// <summary>
    /// The idle fields are plain doubles next to Now; the type itself fixes no unit or range for
    /// them.
    /// </summary>
    public double AnyIdle;
    public bool MouseOverPet;
    public bool CursorElsewhere;
    public bool AgentWorking;
}

/// <summary>
/// Each member of these enums has an explicit number, so moving or inserting members does not
/// change the integer value of an existing one.
/// </summary>
enum ModeKind
{
    Loop = 0,
    Once = 1,
    Manual = 2,
    Look = 3
}

enum SpeechKind
{
    Catchphrase = 0,
    Thought = 1,
    Reply = 2,
    Welcome = 3
}

/// <summary>
/// Trigger values run from 0 to 23 with no gaps, so any integer in that range casts to a named
/// member.
/// </summary>
enum Trigger
{
    Idle = 0,
    Typing = 1,
    Scroll = 2,
    Search = 3,
    Agent = 4,
    Done = 5,
    Sleep = 6,
    Wake = 7,
    Click = 8,
    DoubleClick = 9,
    Irritated = 10,
    Hover = 11,
    Drag = 12,
    DragLeft = 13,
    DragRight = 14,
    Fidget = 15,
    WalkLeft = 16,
    WalkRight = 17,
    FleeLeft = 18,
    FleeRight = 19,
    Hop = 20,
    Fall = 21,
    Land = 22,
    Rocket = 23
}

enum WanderArea
{
    Screen = 0,
    Bottom = 1,
    All = 2,
    Windows = 3
}
