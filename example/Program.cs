/*
 * The start: does BepInEx's and the game's part on the stand-ins in stubs/. It builds the scene,
 * loads the plug-in and shows the wrist menu, then reads standard input a line at a time: a number
 * lets that many seconds pass at 60 frames a second, any other line presses the first button whose
 * label starts with it. At the end of input the plug-in is unloaded.
 *
 *   dotnet run --project example -- [eye height, default 1.6] [ceiling height, none if left out]
 */
using System;
using System.Globalization;

internal static class Program
{
    private static void Main(string[] args)
    {
        var scene = new Scene(
            args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 1.6f,
            args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : (float?)null);
        scene.Load();
        Console.WriteLine(scene.Labels);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            float seconds;
            if (float.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                scene.Pass(seconds);
            }
            else if (!scene.Press(line))
            {
                Console.WriteLine("no button starts with '" + line + "'");
            }
            Console.WriteLine(scene.Labels);
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "eye {0:0.000} m, PlayerEntityUpdate saw {1:0.000} m",
                scene.EyeHeight,
                scene.Body.SeenHeadHeight));
        }

        UnityEngine.Object.Destroy(scene.Plugin);
        Console.WriteLine(string.Format(
            CultureInfo.InvariantCulture,
            "unloaded: eye {0:0.000} m, under '{1}'",
            scene.EyeHeight,
            scene.Eye.transform.parent.name));
    }
}
