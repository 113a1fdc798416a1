// Stand-in for SharePoint: replaces the custom actions of Microsoft.SharePoint.Client (CSOM). The
// custom actions and activated features of a web are kept in its folder's .web.json, those of the
// site collection in the host folder's .site.json (see ClientContext.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// What the store keeps for a web or a site collection.
    /// </summary>
    internal class ScopeState
    {
        public List<UserCustomAction> CustomActions { get; set; } = new List<UserCustomAction>();
        public List<Guid> Features { get; set; } = new List<Guid>();
    }

    public class UserCustomActionCollection : ClientObject, IEnumerable<UserCustomAction>
    {
        private List<UserCustomAction> _items;

        internal UserCustomActionCollection(ClientContext context, string storeFile)
        {
            Context = context;
            StoreFile = storeFile;
        }

        internal string StoreFile { get; }
        private List<UserCustomAction> Items
        {
            get
            {
                if (_items == null)
                    Refresh();
                return _items;
            }
        }

        public int Count => Items.Count;
        public UserCustomAction this[int index] => Items[index];

        public UserCustomAction Add()
        {
            var action = new UserCustomAction { Id = Guid.NewGuid(), Context = Context, Parent = this };
            Items.Add(action);
            return action;
        }

        internal void Remove(UserCustomAction action) => Items.Remove(action);

        internal override void Refresh()
        {
            _items = Store.Read<ScopeState>(StoreFile).CustomActions;
            foreach (var action in _items)
            {
                action.Context = Context;
                action.Parent = this;
                action.ServerObjectIsNull = false;
            }
        }

        public IEnumerator<UserCustomAction> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class UserCustomAction : ClientObject
    {
        internal UserCustomActionCollection Parent;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public int Sequence { get; set; }
        public string Description { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }

        /// <summary>Stores the action as it is when the query runs.</summary>
        public void Update()
        {
            Context.AddQuery(() => Store.Change<ScopeState>(Parent.StoreFile, state =>
            {
                state.CustomActions.RemoveAll(a => a.Id == Id);
                state.CustomActions.Add(this);
            }));
        }

        /// <summary>Leaves the collection at once and the store when the query runs.</summary>
        public void DeleteObject()
        {
            Parent.Remove(this);
            Context.AddQuery(() => Store.Change<ScopeState>(Parent.StoreFile, state =>
            {
                if (state.CustomActions.RemoveAll(a => a.Id == Id) == 0)
                    throw new ServerException("The custom action " + Id + " does not exist.", "System.ArgumentException");
            }));
        }
    }
}
