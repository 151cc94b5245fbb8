namespace Echo.Generation
{
    /// <summary>
    /// The licence type of a user as the platform writes it in <c>UserInOrganization.licensetype</c>.
    /// </summary>
    public readonly struct UserLicenseType
    {
        /// <summary>
        /// Production licence: the user only sees published scenarios.
        /// </summary>
        public static readonly UserLicenseType Prod = new UserLicenseType("prod");

        private readonly string _value;

        private UserLicenseType(string value)
        {
            _value = value;
        }

        public static explicit operator string(UserLicenseType type)
        {
            return type._value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
