/*
 * Runs one clsPlanet from the command line. After WPFDxCreate it either opens the optional third
 * file, printing any text FileOpen returns, or calls Genesis. It then sets all five visibility
 * flags and calls Render then Present for each frame. Every tenth frame and the final frame, it
 * logs the hour and the lives summed over all ALife models, then saves and disposes.
 */
using System;
using Planet;

// The host's part, and no more: make a planet (or open one), render frames, save it.
// Usage: PlanetExample <frames> <save.egg> [open.egg]
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: PlanetExample <frames> <save.egg> [open.egg]");
            return 2;
        }
        // int.Parse throws on a non-numeric count; a zero or negative count skips the loop, and
        // the planet is still saved.
        int frames = int.Parse(args[0]);
        var planet = new clsPlanet();
        planet.WPFDxCreate(false, 320, 240, false);
        if (args.Length > 2)
        {
            string missing = planet.FileOpen(args[2]);
            Console.WriteLine("opened " + args[2] + (string.IsNullOrEmpty(missing) ? "" : ": " + missing));
        }
        else
        {
            planet.Genesis(2, 100f, 5f, 10f, 0f);
            Console.WriteLine("created a sphere planet");
        }
        planet.GroundVisible = planet.WaterVisible = planet.SkyVisible = planet.SpaceVisible = planet.LifeVisible = true;
        for (int frame = 1; frame <= frames; frame++)
        {
            planet.Render(0.05f);
            planet.Present();
            if (frame % 10 == 0 || frame == frames)
            {
                int lives = 0;
                for (int i = 0; i < planet.ALife.ModelCount; i++) lives += planet.ALife.Model(i).LifeCount;
                Console.WriteLine($"frame {frame}: hour {planet.PlanetHour:0.00}, lives {lives}");
            }
        }
        planet.FileSave(args[1]);
        Console.WriteLine("saved " + args[1]);
        planet.Dispose();
        return 0;
    }
}
