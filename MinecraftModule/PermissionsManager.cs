/*
 * Defines plain data shapes for permission assignments, nested in PermissionsManager, with no
 * behaviour of their own. Users, worlds and groups each carry a name and a list of Permission
 * entries, each pairing a node string with a boolean Access. Worlds and groups also hold member
 * users, and groups additionally list worlds. The two interfaces let code handle any of these by
 * name and permissions, or by users.
 */
using System.Collections.Generic;


namespace MinecraftModule
{
    public class PermissionsManager
    {
        // Users

        public class User: IPermissionsContainer
        {
            public string UUID { get; set; }
            public string Name { get; set; }
            public List<Permission> Permissions { get; set; }
        }
       
        // Worlds
        public class World : IPermissionsContainer, IUsersContainer
        {

            public List<User> Users { get; set; }
            public string Name { get; set; }
       
            public List<Permission> Permissions { get; set; }
        }

        /// <summary>
        /// One node string and its Access flag, the unit stored in every container's Permissions
        /// list.
        /// </summary>
        public class Permission
        {
            public string Node { get; set; }
            public bool Access { get; set; }
        }

        // Groups

        public class Group : IPermissionsContainer, IUsersContainer
        {

            public List<User> Users { get; set; }
            public List<World> Worlds { get; set; }
            public string Name { get; set; }
            public List<Permission> Permissions { get; set; }
        }

        /// <summary>
        /// Shared by World and Group, so their member lists can be handled together.
        /// </summary>
        public interface IUsersContainer
        {
            List<User> Users { get; set; }
        }


        public interface IPermissionsContainer
        {
            string Name { get; set; }
            List<Permission> Permissions { get; set; }
        }
    }
}
