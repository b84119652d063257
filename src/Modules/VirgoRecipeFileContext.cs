using System;
using System.Collections.Generic;
using System.Xml;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;

namespace VirgoRT.Modules
{
    /// <summary>
    /// The tool's rules for recipe files (Recipes\&lt;name&gt;.rcp): a recipe is a TableRecipeData
    /// document of Step elements, valid for a chamber when Recipe.Parse accepts it with that
    /// chamber's settings; a recipe that a running job uses must not be deleted.
    /// </summary>
    public class VirgoRecipeFileContext : IRecipeFileContext
    {
        public bool CheckRecipe(string chamberId, string content, out List<string> invalidItems)
        {
            invalidItems = new List<string>();
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(content);
                if (doc.DocumentElement == null || doc.DocumentElement.Name != "TableRecipeData")
                    invalidItems.Add("root element is not TableRecipeData");
                else if (doc.SelectNodes("/TableRecipeData/Step").Count == 0)
                    invalidItems.Add("recipe has no step");
            }
            catch (Exception ex)
            {
                invalidItems.Add("not valid XML: " + ex.Message);
            }

            // The step contents can only be judged against a chamber's settings.
            if (invalidItems.Count == 0 && !string.IsNullOrEmpty(chamberId)
                && !Recipe.Parse(chamberId, content, out _, out _))
            {
                invalidItems.Add($"recipe steps not valid for {chamberId}");
            }

            return invalidItems.Count == 0;
        }

        /// <summary>
        /// False, with the reason, when a job in the scheduler uses the recipe (a relative name
        /// such as "PMA\Process\Etch1").
        /// </summary>
        public bool CheckCanDelete(string recipeName, out string reason)
        {
            reason = string.Empty;
            if (Singleton<RouteManager>.Instance.CheckRecipeUsedInJob("\\" + recipeName + ".rcp"))
            {
                reason = $"Recipe {recipeName} is used in a running job, can not be deleted";
                return false;
            }
            return true;
        }
    }
}
