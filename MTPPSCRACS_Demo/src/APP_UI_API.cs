/*
 * Declares a UI contract with message print and show methods.
 */
using System;

namespace MTPPSCRACS_Demo
{
    public interface APP_UI_API
    {
        void printMessage(String message);
        void showMessage(String message);
    }
}
