using Microsoft.Xna.Framework;

namespace StockCar
{
    /// <summary>
    /// The main class.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Main here is the game class, not this method; disposing it releases graphics and
            // content when Run returns.
            using (var game = new Main())
                game.Run();
        }
    }
}
