/*
 * Update keeps the shown surface until Hold seconds pass without seeing it; the first differing
 * call switches at once.
 */
namespace WinterSled;

internal sealed class SurfaceHold {
    public const float Hold = 1f;

    public Surface Shown { get; private set; }

    public Surface Update(Surface current, float now) {
        if (current == Shown) m_seen = now;
        else if (now - m_seen >= Hold) {
            Shown = current;
            m_seen = now;
        }
        return Shown;
    }

    private float m_seen = float.NegativeInfinity;
}
