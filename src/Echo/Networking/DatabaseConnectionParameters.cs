/*
 * Carries one user's database name, credentials, environment and login, built from a
 * UserInOrganization. It renders them as a JObject, as a JSON string that can be encrypted, or as
 * a readable line.
 */
using System;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Echo.Networking
{
    [Serializable]
    public struct DatabaseConnectionParameters
    {
        public string database_name;
        public string database_user;
        public string database_password;
        public string database_environment;
        public string user_login;

        /// <summary>
        /// Copies the fields straight from the user; the environment comes from the user's
        /// licensetype and the login from its email.
        /// </summary>
        public DatabaseConnectionParameters(UserInOrganization user)
        {
            database_name = user.database_name;
            database_password = user.database_password;
            database_user = user.database_user;
            database_environment = user.licensetype;
            user_login = user.email;
        }

        public JObject ToJObject()
        {
            return new JObject
            {
                ["database_name"] = database_name,
                ["database_user"] = database_user,
                ["database_password"] = database_password,
                ["database_environment"] = database_environment,
                ["user_login"] = user_login
            };
        }

        public string ToJson(bool encrypt)
        {
            // Serializes the struct's public fields under their own names, so the keys match those
            // that ToJObject writes.
            string json = JsonConvert.SerializeObject(this);

            // Without encryption the plain JSON is returned; with it, the whole JSON text goes
            // through EncryptionUtility.EncryptString.
            if (encrypt)
                json = EncryptionUtility.EncryptString(json);

            return json;
        }

        public override string ToString()
        {
            return $"name: {database_name}, user: {database_user}, password: {database_password}, environment: {database_environment}";
        }
    }
}
