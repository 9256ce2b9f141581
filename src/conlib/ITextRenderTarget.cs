/*
 * Declares a render target with row locking and per-character writes that carry an attribute.
 */
namespace conlib
{
    public interface ITextRenderTarget
    {
        void LockRow(int y);
        void UnlockRow();
        void WriteChar(int x, char c, short attr);
    }
}
