// Stand-in for the missing framework: the recipe and sequence file store. Files live in the
// "Recipes" folder beside the program: recipes as Recipes\<name>.rcp (names are relative paths
// such as "PMA\Process\Etch1"), sequences as Recipes\Sequence\<name>.seq, recipe history as
// Recipes\History\<module>\<name>.rcp. What a valid recipe is, and how a sequence file becomes a
// SequenceInfo, is left to the program through two context interfaces given to Initialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MECF.Framework.Common.Jobs;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.RecipeCenter
{
    /// <summary>The program's rules for recipe files.</summary>
    public interface IRecipeFileContext
    {
        /// <summary>Checks recipe content (XML text) for the chamber; invalidItems lists each problem found.</summary>
        bool CheckRecipe(string chamberId, string content, out List<string> invalidItems);
    }

    /// <summary>The program's rules for sequence files.</summary>
    public interface ISequenceFileContext
    {
        /// <summary>Builds the scheduler's view of a sequence from its file text; null when the text is not a valid sequence.</summary>
        SequenceInfo GetSequenceInfo(string name, string content);

        /// <summary>False, with the reason, when the sequence must not be deleted (e.g. a job uses it).</summary>
        bool CheckCanDelete(string sequenceName, out string reason);
    }

    public class RecipeFileManager : Singleton<RecipeFileManager>
    {
        private const string SequenceFolder = "Sequence";
        private const string HistoryFolder = "History";
        private readonly object _lock = new object();
        private string _root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recipes");

        public IRecipeFileContext RecipeContext { get; private set; }
        public ISequenceFileContext SequenceContext { get; private set; }

        /// <summary>Registers the contexts and creates the folders. enableService is accepted for the callers' signature.</summary>
        public void Initialize(IRecipeFileContext recipeContext, ISequenceFileContext sequenceContext, bool enableService)
        {
            RecipeContext = recipeContext;
            SequenceContext = sequenceContext;
            try
            {
                Directory.CreateDirectory(Path.Combine(_root, SequenceFolder));
            }
            catch (Exception ex)
            {
                LOG.Write(ex, "RecipeFileManager: cannot create " + _root);
            }
        }

        /// <summary>Recipe text; "" when the file is missing or the name is not valid.</summary>
        public string LoadRecipe(string chamberId, string recipeName, bool needValidation)
        {
            string path = FilePath(string.IsNullOrEmpty(chamberId) ? "" : chamberId, recipeName, ".rcp");
            string content = Read(path);
            return content;
        }

        public string LoadRecipe(string chamberId, string recipeName) => LoadRecipe(chamberId, recipeName, false);

        /// <summary>Content must be XML and pass the recipe context's check.</summary>
        public bool CheckRecipe(string chamberId, string content, out List<string> invalidItems)
        {
            invalidItems = new List<string>();
            try
            {
                new XmlDocument().LoadXml(content);
            }
            catch (Exception ex)
            {
                invalidItems.Add("not valid XML: " + ex.Message);
                return false;
            }
            if (RecipeContext == null)
                return true;
            bool ok = RecipeContext.CheckRecipe(chamberId, content, out var items);
            if (items != null)
                invalidItems.AddRange(items);
            return ok;
        }

        /// <summary>Keeps a copy of the recipe as run (Recipes\History\module\name.rcp).</summary>
        public bool SaveRecipeHistory(string module, string recipeName, string content, bool overwrite)
        {
            string path = FilePath(Path.Combine(HistoryFolder, module ?? ""), recipeName, ".rcp");
            if (path == null || (!overwrite && File.Exists(path)))
                return false;
            return Write(path, content);
        }

        /// <summary>Sequence text; "" when the file is missing or the name is not valid.</summary>
        public string GetSequence(string sequenceName, bool needValidation)
        {
            string content = Read(FilePath(SequenceFolder, sequenceName, ".seq"));
            return content;
        }

        /// <summary>Stores a sequence; the content must be XML.</summary>
        public bool SaveSequence(string sequenceName, string content, bool notifyUI)
        {
            string path = FilePath(SequenceFolder, sequenceName, ".seq");
            if (path == null || string.IsNullOrEmpty(content))
                return false;
            try
            {
                new XmlDocument().LoadXml(content);
            }
            catch (Exception ex)
            {
                LOG.Write($"Sequence {sequenceName} not saved, not valid XML: {ex.Message}");
                return false;
            }
            return Write(path, content);
        }

        public bool DeleteSequence(string sequenceName)
        {
            string path = FilePath(SequenceFolder, sequenceName, ".seq");
            lock (_lock)
            {
                if (path == null || !File.Exists(path))
                    return false;
                if (SequenceContext != null && !SequenceContext.CheckCanDelete(sequenceName, out string reason))
                {
                    LOG.Write(reason);
                    return false;
                }
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, "Cannot delete sequence " + sequenceName);
                    return false;
                }
            }
        }

        /// <summary>Names of all sequences (relative paths with '\', without ".seq").</summary>
        public List<string> GetSequenceNameList()
        {
            string dir = Path.Combine(_root, SequenceFolder);
            if (!Directory.Exists(dir))
                return new List<string>();
            return Directory.GetFiles(dir, "*.seq", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1, f.Length - dir.Length - 1 - ".seq".Length).Replace(Path.DirectorySeparatorChar, '\\'))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public bool CheckSequenceFileExist(string sequenceName)
        {
            string path = FilePath(SequenceFolder, sequenceName, ".seq");
            return path != null && File.Exists(path);
        }

        /// <summary>Full path of a relative name ('\' or '/' separated) under folder; null for an empty, rooted or "..".</summary>
        private string FilePath(string folder, string name, string extension)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            var parts = name.Trim().Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Any(p => p == ".." || p.Contains(':')) || name.StartsWith("\\") || name.StartsWith("/"))
                return null;
            var folders = folder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string path = Path.Combine(new[] { _root }.Concat(folders).Concat(parts).ToArray());
            return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? path : path + extension;
        }

        private string Read(string path)
        {
            lock (_lock)
            {
                try
                {
                    return path != null && File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, "Cannot read " + path);
                    return "";
                }
            }
        }

        private bool Write(string path, string content)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, content ?? "", new UTF8Encoding(false));
                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, "Cannot write " + path);
                    return false;
                }
            }
        }
    }
}
