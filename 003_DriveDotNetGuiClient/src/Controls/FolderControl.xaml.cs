/*
 * Defines two browse modes: picking a folder or a file.
 */
using System.Windows;
using System.Windows.Controls;
namespace DriveDotNetGuiClient.Controls
{
    public enum BrowseType
    {
        SelectFolder = 0,
        /// <summary>
        /// Takes the implicit value 1.
        /// </summary>
        SelectFile
    }
}
