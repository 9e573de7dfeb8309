/*
 * Rations prompts: Start allows ten, and Take grants one only when active and due, then sets the
 * next due time 45,000 later.
 */
namespace Navigator.Core;

/// <summary>A bounded timer: each start gets 10 readouts 45 s apart.</summary>
public class AutoCoach
{
    long due;
    public int Remaining { get; private set; }

    public void Start(long now) { Remaining = 10; due = now; }
    public void Stop() => Remaining = 0;

    public bool Take(long now, bool active)
    {
        if (!active || Remaining == 0 || now < due) return false;
        due = now + 45_000;
        Remaining--;
        return true;
    }
}
