/*
 * Declares a parameter whose type is always the Google Maps initial state kind.
 */
using System;

namespace Nordenex.Components
{
    public class BXGoogleMapsInitialState : BXParam
    {
        public BXGoogleMapsInitialState(String title, String value, BXCategory category)
            : base(title, BXParamType.GoogleMapsInitialState, value, category, null)
        {
        }
    }
}
