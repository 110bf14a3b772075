/*
 * Resolves where a recording is written. It expands the destination folder and checks the typed
 * file name against Windows naming rules and the selected format's extension. It then picks a free
 * name with a numbered suffix, and can move a finished file from one path to another.
 * ResolveOutputPath takes a directory such as the one ResolveDirectory returns.
 */
using System;
using System.Globalization;
using System.IO;
using FalaNativa;

namespace GravadorDeAudio.Audio
{
    /// <summary>Regras do caminho do arquivo de gravação.</summary>
    internal static class RecordingFile
    {
        /// <summary>
        /// A blank request uses fallback, and environment variables are expanded. Relative paths
        /// resolve against the application's base directory rather than the current directory, so
        /// "Gravacoes" becomes BaseDirectory\Gravacoes.
        /// </summary>
        public static string ResolveDirectory(string requested, string fallback)
        {
            string value = Unquote(requested);
            if (value.Length == 0) value = fallback;
            value = Environment.ExpandEnvironmentVariables(value);
            return Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
        }
        /// <summary>
        /// Null becomes empty, and one pair of surrounding quotes is removed along with the
        /// whitespace inside them.
        /// </summary>
        private static string Unquote(string text)
        {
            string value = (text ?? "").Trim();
            return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2).Trim() : value;
        }

        public static string ResolveOutputPath(string requestedPath, string defaultDirectory, AudioFormatType format, DateTime localTime) { string normalized; return ResolveOutputPath(requestedPath, defaultDirectory, format, localTime, out normalized); }
        public static string ResolveOutputPath(string requestedPath, string defaultDirectory, AudioFormatType format, DateTime localTime, out string normalizedPath)
        {
            string extension = format == AudioFormatType.MP3 ? ".mp3" : ".wav";
            string typed = Unquote(requestedPath);
            // The default name has minute resolution. A second recording in the same minute gets a
            // numbered suffix from the loop below.
            if (typed.Length == 0) typed = "gravação" + localTime.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture) + extension;
            else
            {
                // Path separators and the drive colon are rejected, so the name cannot point
                // outside defaultDirectory.
                if (typed.IndexOfAny("<>:\"/\\|?*".ToCharArray()) >= 0)
                    throw new ArgumentException("Digite somente o nome do arquivo. Informe o caminho no campo Pasta de destino.");
                foreach (char character in typed)
                {
                    if (character < ' ') throw new ArgumentException("O nome do arquivo contém um caractere inválido.");
                }
                if (typed.EndsWith(".", StringComparison.Ordinal))
                    throw new ArgumentException("O nome do arquivo não pode terminar com ponto.");
                // A missing extension is appended. A different one is rejected, comparing without
                // regard to case, so "aula.MP3" is accepted for MP3.
                string currentExtension = Path.GetExtension(typed);
                if (currentExtension.Length == 0)
                    typed += extension;
                else if (!string.Equals(currentExtension, extension, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("O formato selecionado exige a extensão " + extension + ". Corrija o nome ou altere o formato antes de gravar.");
            }
            // Windows device names are rejected whatever the extension, e.g. "com1.wav" yields
            // COM1.
            string reservedName = Path.GetFileNameWithoutExtension(typed).ToUpperInvariant();
            if (reservedName == "CON" || reservedName == "PRN" || reservedName == "AUX" || reservedName == "NUL"
                || (reservedName.Length == 4 && (reservedName.StartsWith("COM", StringComparison.Ordinal) || reservedName.StartsWith("LPT", StringComparison.Ordinal)) && reservedName[3] >= '1' && reservedName[3] <= '9'))
                throw new ArgumentException("Esse nome é reservado pelo Windows. Escolha outro nome para a gravação.");
            string path = Path.GetFullPath(Path.Combine(defaultDirectory, typed));
            // The unsuffixed path is reported even when the returned name carries a suffix.
            normalizedPath = path;
            if (Directory.Exists(path))
                throw new IOException("Informe o nome do arquivo, além da pasta de destino.");
            string candidate = path;
            int count = 2;
            // Suffixes start at 2 and skip both files and folders: "aula.wav" becomes
            // "aula-2.wav", then "aula-3.wav".
            while (File.Exists(candidate) || Directory.Exists(candidate))
            {
                candidate = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "-" + count.ToString(CultureInfo.InvariantCulture) + extension);
                count++;
            }
            return candidate;
        }
        /// <summary>
        /// Nothing happens when both paths match ignoring case. Otherwise the file is copied with
        /// overwrite and the source is deleted only after the copy succeeds.
        /// </summary>
        public static void Save(string sourcePath, string destinationPath)
        {
            string source = Path.GetFullPath(sourcePath), destination = Path.GetFullPath(destinationPath);
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return;
            File.Copy(source, destination, true);
            File.Delete(source);
        }
    }
}
