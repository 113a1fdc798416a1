// Stand-in for SharePoint: replaces the folders and files of Microsoft.SharePoint.Client (CSOM),
// kept as folders and files of this machine (see ClientContext.cs).
using System;
using System.IO;

namespace Microsoft.SharePoint.Client
{
    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string serverRelativeUrl)
        {
            Context = context;
            ServerRelativeUrl = serverRelativeUrl.TrimEnd('/');
        }

        /// <summary>
        /// Readable at once in this stub; in CSOM the property throws
        /// PropertyOrFieldNotInitializedException until the folder has been loaded and the query
        /// run.
        /// </summary>
        public string ServerRelativeUrl { get; }
        internal string LocalPath => Context.PathOf(ServerRelativeUrl);

        public FolderCollection Folders => new FolderCollection(this);
        public FileCollection Files => new FileCollection(this);

        /// <summary>A folder has no properties of its own to save.</summary>
        public void Update() { }

        public void DeleteObject()
        {
            Context.AddQuery(() =>
            {
                // A missing folder gives a DirectoryNotFoundException from System.IO here, while
                // CSOM reports server-side errors, a missing folder among them, as a
                // ServerException.
                Directory.Delete(LocalPath, true);
                List.RemoveFields(Context, ServerRelativeUrl);
            });
        }

        internal override void Refresh()
        {
            if (!Directory.Exists(LocalPath))
                throw new ServerException("File Not Found: " + ServerRelativeUrl, "System.IO.FileNotFoundException");
        }
    }

    public class FolderCollection
    {
        private readonly Folder _parent;

        internal FolderCollection(Folder parent)
        {
            _parent = parent;
        }

        /// <summary>Makes the sub folder, or returns it where it exists.</summary>
        public Folder Add(string name)
        {
            var folder = new Folder(_parent.Context, _parent.ServerRelativeUrl + "/" + name);
            _parent.Context.AddQuery(() => Directory.CreateDirectory(folder.LocalPath));
            return folder;
        }
    }

    public class FileCollection
    {
        private readonly Folder _parent;

        internal FileCollection(Folder parent)
        {
            _parent = parent;
        }

        /// <summary>Writes the file into the folder under the last segment of its Url; the caller keeps and disposes the stream.</summary>
        public File Add(FileCreationInformation info)
        {
            var file = new File(_parent.Context, _parent.ServerRelativeUrl + "/" + info.Url.Substring(info.Url.LastIndexOf('/') + 1));
            _parent.Context.AddQuery(() =>
            {
                if (System.IO.File.Exists(file.LocalPath) && !info.Overwrite)
                    throw new ServerException("A file with the name " + file.ServerRelativeUrl + " already exists.", "Microsoft.SharePoint.SPException");
                using (var target = System.IO.File.Create(file.LocalPath))
                    info.ContentStream.CopyTo(target);
            });
            return file;
        }
    }

    public class File : ClientObject
    {
        private ListItem _listItem;

        internal File(ClientContext context, string serverRelativeUrl)
        {
            Context = context;
            ServerRelativeUrl = serverRelativeUrl;
        }

        internal string ServerRelativeUrl { get; }
        internal string LocalPath => Context.PathOf(ServerRelativeUrl);

        public ListItem ListItemAllFields => _listItem ??= new ListItem(Context, ServerRelativeUrl);

        public void DeleteObject()
        {
            Context.AddQuery(() =>
            {
                Refresh();
                System.IO.File.Delete(LocalPath);
                List.RemoveFields(Context, ServerRelativeUrl);
            });
        }

        internal override void Refresh()
        {
            if (!System.IO.File.Exists(LocalPath))
                throw new ServerException("File Not Found: " + ServerRelativeUrl, "System.IO.FileNotFoundException");
        }
    }

    public class FileCreationInformation
    {
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
        public string Url { get; set; }
    }
}
