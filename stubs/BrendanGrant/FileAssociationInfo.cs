// Stand-in for BrendanGrant.Helpers.FileAssociation (not served here): the constructor the main window calls.
namespace BrendanGrant.Helpers.FileAssociation
{
    public class FileAssociationInfo
    {
        public FileAssociationInfo(string extension)
        {
            Extension = extension;
        }

        public string Extension { get; private set; }
    }
}
