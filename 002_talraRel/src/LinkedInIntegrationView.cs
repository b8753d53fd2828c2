/*
 * Supplies the LinkedIn option row, whose page reads and writes the profile link through
 * linkedin_token.
 */
using System;

namespace talraRel
{
    /// <summary>
    /// The LinkedIn row; the linked profile is kept as the user's linkedin_token.
    /// </summary>
    public class LinkedInIntegrationView : IntegrationOptionView
    {
        public LinkedInIntegrationView(Func<bool> isIntegrated, IntegrationPage.IIntegrationCallback callback)
            : base("LinkedIn", isIntegrated, callback)
        {
        }

        protected override IntegrationPage CreatePage()
        {
            // The getter and setter target the same field, so Update's read-back check compares
            // the value just set.
            return new IntegrationPage(
                "LinkedIn",
                "Enter the link to your LinkedIn profile to add it to your account.",
                integrations => integrations.linkedin_token,
                (integrations, value) => integrations.linkedin_token = value,
                callback);
        }
    }
}
