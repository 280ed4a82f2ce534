using System.Numerics;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Puts a question on screen ahead of everything else: while one is up, every input goes to it first.
/// </summary>
///
/// <remarks>
/// Each press remembers whether the question took it. A release whose press was taken is refused
/// too, so a hold that began while a question was up never reaches the screens beneath it. A
/// release whose press was not taken is left to where that press went, unless a question is up now.
/// </remarks>
internal sealed class QuestionGuard
{
    /// <summary>A pointer position nothing could read at.</summary>
    public static readonly Vector2 NoPointer = new(-100000f, -100000f);

    private readonly Func<bool> up;
    private readonly Action<Vector2> answer;
    private readonly Action<Vector2> pointer;
    private readonly Action<float> wheel;
    private readonly Action decline;
    private readonly Func<bool> interrupt;
    /// <summary>
    /// Remembered per button between its press and its release; only left and right have a slot, so
    /// any other button's release is refused only while a question is up.
    /// </summary>
    private bool _leftTaken;
    private bool _rightTaken;

    /// <param name="up">Whether a question is being brought to the player right now.</param>
    /// <param name="answer">Where their click landed.</param>
    /// <param name="pointer">Where their mouse is - the question owns it while up.</param>
    /// <param name="wheel">Its scroll.</param>
    /// <param name="decline">Them pressing the escape key.</param>
    /// <param name="interrupt">The session asking for a hold to be broken off; called after the question is answered.</param>
    public QuestionGuard(Func<bool> up, Action<Vector2> answer, Action<Vector2> pointer,
        Action<float> wheel, Action decline, Func<bool> interrupt)
    {
        this.up = up;
        this.answer = answer;
        this.pointer = pointer;
        this.wheel = wheel;
        this.decline = decline;
        this.interrupt = interrupt;
    }

    /// <summary>Whether a question is being brought to them right now.</summary>
    public bool Up => up();

    /// <summary>
    /// A press. A question being on screen takes it - a left click answers it - and remembers the
    /// press, so the release is refused too.
    /// </summary>
    public bool Press(MouseButton button, Vector2 at)
    {
        // Read once, so the press is noted and handled against the same answer even if the
        // question closes while it is being handled.
        bool taken = up();
        // Noted before the early return, so an untaken press also clears a stale "taken" from an
        // earlier press of the same button.
        Note(button, taken);
        if (!taken)
        {
            return false;
        }
        // Broken off before the answer is given; a right press is taken and breaks the hold but
        // answers nothing.
        interrupt();
        if (button == MouseButton.Left)
        {
            answer(at);
        }
        return true;
    }

    /// <summary>
    /// A release. One whose press was taken is refused; otherwise it is refused only while a
    /// question is up.
    /// </summary>
    public bool Release(MouseButton button)
    {
        // Take runs first and always, so the memory is cleared even when a question is up; while
        // one is up the release's refusal is whatever interrupt returns.
        return Take(button) || (up() && interrupt());
    }

    /// <summary>A move of the mouse, to the question or its screens.</summary>
    public bool Move(Vector2 at)
    {
        if (!up())
        {
            return false;
        }
        // The question receives the pointer before the hold is broken off, mirroring the press
        // order; with no question the move is left to the screens beneath.
        pointer(at);
        interrupt();
        return true;
    }

    /// <summary>A notch of the scroll wheel.</summary>
    public bool Wheel(float delta)
    {
        if (!up())
        {
            return false;
        }
        // Scrolling breaks off no hold, unlike presses and moves.
        wheel(delta);
        return true;
    }

    /// <summary>
    /// A key. A question being on screen takes it and its escape key is a decline.
    /// </summary>
    public bool KeyDown(Key key)
    {
        if (!up())
        {
            return false;
        }
        // Every key is swallowed while a question is up; only escape does anything with it.
        if (key == Key.Escape)
        {
            decline();
        }
        return true;
    }

    /// <summary>
    /// A typed letter.
    /// </summary>
    public bool Typed()
    {
        // Typed letters are swallowed while a question is up but go nowhere.
        return up();
    }

    /// <summary>
    /// Remember whether a press went to the question - done at every press, so that the next
    /// press of that button is never still remembering the one before it.
    /// </summary>
    private void Note(MouseButton button, bool taken)
    {
        if (button == MouseButton.Left)
        {
            _leftTaken = taken;
        }
        else if (button == MouseButton.Right)
        {
            _rightTaken = taken;
        }
    }

    /// <summary>
    /// Consume a release's memory of its press. Any button other than left or right remembered nothing.
    /// </summary>
    private bool Take(MouseButton button)
    {
        if (button == MouseButton.Left)
        {
            bool was = _leftTaken;
            _leftTaken = false;
            return was;
        }
        if (button == MouseButton.Right)
        {
            bool was = _rightTaken;
            _rightTaken = false;
            return was;
        }

        return false;
    }
}
