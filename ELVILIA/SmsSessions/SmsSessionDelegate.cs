/*
 * Defines three menu item kinds and a callback that turns session data plus an SMS into a
 * response.
 */
using System;
using ELVILIA.HelperClasses;

namespace ELVILIA.SmsSessions
{
    public enum MenuItemEnum
    {
        CustomFunction,
        CustomString,
        NestedMenuItem
    }

    public delegate SmsResponseClass SmsSessionDelegate(Object SessionData, SmsClass SmsItem);
}
