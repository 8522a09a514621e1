namespace Zalbevan.SeldeMex.POCOs
{
    using System;

    /// <summary>
    /// A device linked to the user's account.
    /// </summary>
    public class Device
    {
        public String DeviceName { get; set; }

        public String MCU_Id { get; set; }

        public String SerialNumber { get; set; }

        public String ProductType { get; set; }

        public String GuestProductType { get; set; }
    }
}
