/*
 * Abstract log output: subclasses implement Write and supply the NewLine text.
 */
namespace Dallatix
{
    public abstract class LogDest
    {
        public string NewLine;

        public abstract void Write(string Text);
    }
}
