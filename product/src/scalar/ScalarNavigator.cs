namespace product.scalar
{
    /// <summary>
    /// One state of the game-mode OSD navigation; Navigate returns the navigator for the next key.
    /// </summary>
    public interface IScalarNavigator
    {
        IScalarNavigator Navigate(ScalarCommand command, uint scancode, int lparam);
    }

    public static class ScalarNavigatorFactory
    {
        /// <summary>
        /// Starts from the menu state the scaler reports now.
        /// </summary>
        public static IScalarNavigator CreateNavigator(ScalarController controller)
        {
            return new ScalarNavigator(controller, controller.GetGameState(0));
        }
    }

    /// <summary>
    /// Sends each key to the scaler as an E1 scan code and follows the menu state it reports
    /// after. Input while the PCMode item is adjusted switches the controller to PC instead.
    /// </summary>
    internal class ScalarNavigator : IScalarNavigator
    {
        /// <summary>
        /// Milliseconds the scaler is given to act on a key before its E0 state is read.
        /// </summary>
        private const int kDelayQueryState = 200;

        private readonly ScalarController _controller;
        private readonly ScalarGameMenu _menu;

        public ScalarNavigator(ScalarController controller, ScalarGameMenu menu)
        {
            _controller = controller;
            _menu = menu;
        }

        public IScalarNavigator Navigate(ScalarCommand command, uint scancode, int lparam)
        {
            if (command == ScalarCommand.Input && _menu.Menu == ScalarGameMenuItem.PCMode)
            {
                _controller.SetMode(ScalarMode.PC);
                return new ScalarNavigator(_controller, new ScalarGameMenu(ScalarGameState.Closed, 0));
            }

            _controller.SendE1ScanCode(scancode);
            return new ScalarNavigator(_controller, _controller.GetGameState(kDelayQueryState));
        }
    }
}
