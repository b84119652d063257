using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VirgoRT.Tests
{
    /// <summary>Writes test data files into the RtHost output's recipe store (Recipes\...).</summary>
    public static class TestFiles
    {
        public static string RecipeRoot => Path.Combine(RtHostSession.HostDir, "Recipes");

        /// <summary>
        /// Writes Recipes\{module}\Process\{name}.rcp with <paramref name="steps"/> steps of
        /// <paramref name="stepTime"/> seconds (gas 1 at 100 sccm, source RF 100 W, bias 50 W); the last
        /// step ends by end point when <paramref name="endByEndPoint"/> (no fault without a trigger).
        /// Returns the recipe name the program takes ("PMA\Process\name"), e.g. for PM_RunRecipe or a sequence.
        /// </summary>
        public static string WriteRecipe(string module, string name, double stepTime = 1, bool endByEndPoint = false, int steps = 1, string headAttributes = "")
        {
            var body = new StringBuilder();
            for (int i = 1; i <= steps; i++)
            {
                bool epd = endByEndPoint && i == steps;
                body.Append($"  <Step StepNo=\"{i}\" Name=\"Step{i}\" Time=\"{stepTime.ToString(CultureInfo.InvariantCulture)}\" Loop=\"\" EndBy=\"{(epd ? "EndByEndPoint" : "EndByTime")}\"" +
                            " MfcGas1=\"100\" Rf.SetPower=\"100\" BiasRf.SetPower=\"50\"" +
                            " BiasRf.SetMatchProcessMode=\"Auto\" BiasRf.SetMatchPositionC1=\"50\" BiasRf.SetMatchPositionC2=\"50\"" +
                            (epd ? " EPD.SetConfig=\"ExposureTime=10;WaveLengthA=254;AlgorithmType=Below_ABS_Value;Criteria=100;IsFaultIfNoTrigger=False\"" : "") +
                            " />\n");
            }
            var content = $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<TableRecipeData PinDownPressure=\"1000\" {headAttributes}>\n{body}</TableRecipeData>\n";
            var recipe = $"{module}\\Process\\{name}";
            var path = Path.Combine(new[] { RecipeRoot }.Concat(recipe.Split('\\')).ToArray()) + ".rcp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content, new UTF8Encoding(false));
            return recipe;
        }
    }
}
