namespace Evvano.Pos.Ui
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
