/*
 * Keeps two static lists of CallistoUser wrappers, one for local users and one for linked users,
 * and mirrors each change into the scope of every script in ScriptPool.Pool. Adding a user wraps
 * the IUser and creates the wrapper in each pooled script's scope. Removing one destroys it in
 * each scope before taking it out of its list. Linked users are matched by name and local users by
 * id. Init must run before any other member, because both lists are null until then.
 */
using System.Collections.Generic;

using ICallisto;
using smnetjs;
using CallistoScript.Objects;

namespace CallistoScript
{
    class JSUserPools
    {
        private static List<CallistoUser> Local;
        private static List<CallistoUser> Linked;

        public static void Init()
        {
            Local = new List<CallistoUser>();
            Linked = new List<CallistoUser>();
        }

        /// <summary>
        /// Only empties the linked list; the wrappers already created in script scopes are not
        /// destroyed here.
        /// </summary>
        public static void ClearLinkPool()
        {
            Linked.Clear();
        }

        public static void AddUser(IUser userobj)
        {
            if (userobj.IsLinked)
            {
                Linked.Add(new CallistoUser(userobj));
                // The wrapper just added is the list's last element, so every pooled script
                // receives that same object.
                ScriptPool.Pool.ForEach(x => x.Scope.CreateObject(Linked[Linked.Count - 1]));
            }
            else
            {
                Local.Add(new CallistoUser(userobj));
                ScriptPool.Pool.ForEach(x => x.Scope.CreateObject(Local[Local.Count - 1]));
            }
        }

        public static void RemoveUser(IUser userobj)
        {
            if (userobj.IsLinked)
            {
                if (Linked.Find(x => x._name == userobj.Name) != null)
                {
                    // Only the first wrapper with this name is destroyed in each scope, while
                    // RemoveAll drops every list entry with that name.
                    ScriptPool.Pool.ForEach(x => x.Scope.DestroyObject(Linked.Find(y => y._name == userobj.Name)));
                    Linked.RemoveAll(x => x._name == userobj.Name);
                }
            }
            else
            {
                // Local users are matched by id, as GetJSUser finds them, so a renamed user is
                // still removed.
                if (Local.Find(x => x._id == userobj.Id) != null)
                {
                    ScriptPool.Pool.ForEach(x => x.Scope.DestroyObject(Local.Find(y => y._id == userobj.Id)));
                    Local.RemoveAll(x => x._id == userobj.Id);
                }
            }
        }

        /// <summary>
        /// Used when a script joins after users already exist, so it sees the same wrapper objects
        /// as the other scripts.
        /// </summary>
        public static void AddUsersToScript(Script s)
        {
            Local.ForEach(x => s.Scope.CreateObject(x));
            Linked.ForEach(x => s.Scope.CreateObject(x));
        }

        public static void RemoveUsersFromScript(Script s)
        {
            Local.ForEach(x => s.Scope.DestroyObject(x));
            Linked.ForEach(x => s.Scope.DestroyObject(x));
        }

        /// <summary>
        /// Returns null when the user is not in the list that matches its IsLinked flag.
        /// </summary>
        public static CallistoUser GetJSUser(IUser userobj)
        {
            CallistoUser ret;

            if (userobj.IsLinked)
                ret = Linked.Find(x => x._name == userobj.Name);

            else
                ret = Local.Find(x => x._id == userobj.Id);

            return ret;
        }

        /// <summary>
        /// The local list is searched first, so a local user wins over a linked user with the same
        /// name; null when neither list matches.
        /// </summary>
        public static CallistoUser FindUserByName(string name)
        {
            CallistoUser ret;
            ret = Local.Find(x => x._name == name);
            if (ret != null) return ret;
            
            return Linked.Find(x => x._name == name);
        }
    }
}
