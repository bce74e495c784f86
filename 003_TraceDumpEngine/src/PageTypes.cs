using System;

namespace TraceDumpEngine
{
    /// <summary>
    /// Provides some methods for getting the page type and dimensions for a specified virtual address.
    /// </summary>
    public static class PageTypes
    {
        /// <summary>
        /// Determines what type of page a virtual memory address belongs to
        /// </summary>
        public enum EPageType
        {
            Virtual4KB,
            Virtual64KB,
            Image64KB,
            Encrypted64KB,
            Image4KB,
            Physical64KB,
            Physical16MB,
            Physical4KB,
            Count
        }

        /// <summary>
        /// Holds the size of each page type given the enum as an index
        /// </summary>
        static readonly uint[] PageSizes =
        {
            0x1000,         //Virtual4KB
            0x10000,        //Virtual64KB
            0x10000,        //Image64KB
            0x10000,        //Encrypted64KB
            0x1000,         //Image4KB
            0x10000,        //Physical64KB
            0x1000000,      //Physical16MB
            0x1000          //Physical4KB
        };

        /// <summary>
        /// Holds descriptions for each kind of tlb entry in PageTypes.cs
        /// </summary>
        static readonly string[] PageTypeDescriptions =
        {
            "Virtual 4 KB",
            "Virtual 64 KB",
            "Image 64 KB",
            "Encrypted 64 KB",
            "Image 4 KB",
            "Physical 64 KB",
            "Physical 16 MB",
            "Physical 4 KB"
        };

        /// <summary>
        /// Regions are now virtual in 360
        /// </summary>
        private const UInt32 MM_VIRTUAL_4KB_BASE    = 0x00000000; // 0
        private const UInt32 MM_VIRTUAL_4KB_END     = 0x3FFFFFFF; // 0
   
        private const UInt32 MM_VIRTUAL_64KB_BASE   = 0x40000000; // 1
        private const UInt32 MM_VIRTUAL_64KB_END    = 0x7FFFFFFF; // 1
   
        private const UInt32 MM_IMAGE_64KB_BASE     = 0x80000000; // 2
        private const UInt32 MM_IMAGE_64KB_END      = 0x8BFFFFFF; // 2
   
        private const UInt32 MM_ENCRYPTED_64KB_BASE = 0x8C000000; // 3
        private const UInt32 MM_ENCRYPTED_64KB_END  = 0x8FFFFFFF; // 3
   
        private const UInt32 MM_IMAGE_4KB_BASE      = 0x90000000; // 4
        private const UInt32 MM_IMAGE_4KB_END       = 0x9FFFFFFF; // 4
   
        private const UInt32 MM_PHYSICAL_64KB_BASE  = 0xA0000000; // 5
        private const UInt32 MM_PHYSICAL_64KB_END   = 0xBFFFFFFF; // 5
   
        private const UInt32 MM_PHYSICAL_16MB_BASE  = 0xC0000000; // 6
        private const UInt32 MM_PHYSICAL_16MB_END   = 0xDFFFFFFF; // 6
   
        private const UInt32 MM_PHYSICAL_4KB_BASE   = 0xE0000000; // 7
        private const UInt32 MM_PHYSICAL_4KB_END    = 0xFFFFFFFF; // 7

        /// <summary>
        /// Used to get a description of a page type enum.
        /// </summary>
        /// <param name="pageType">The enumirator to get a description of.</param>
        /// <returns>A string describing the type.</returns>
        public static string GetTlbPageDescription(EPageType pageType)
        {
            return PageTypeDescriptions[(int)pageType];
        }

        /// <summary>
        /// Used to get the type of page that an address is in
        /// </summary>
        /// <param name="address">Address in which to check the page type</param>
        /// <returns>Enum of the type of page.</returns>
        public static EPageType GetTlbPageType(UInt32 address)
        {
            if ((address >= MM_VIRTUAL_4KB_BASE) && (address <= MM_VIRTUAL_4KB_END))
            {
                return EPageType.Virtual4KB;
            }

            if ((address >= MM_VIRTUAL_64KB_BASE) && (address <= MM_VIRTUAL_64KB_END))
            {
                return EPageType.Virtual64KB;
            }

            if ((address >= MM_IMAGE_64KB_BASE) && (address <= MM_IMAGE_64KB_END))
            {
                return EPageType.Image64KB;
            }

            if ((address >= MM_ENCRYPTED_64KB_BASE) && (address <= MM_ENCRYPTED_64KB_END))
            {
                return EPageType.Encrypted64KB;
            }

            if ((address >= MM_IMAGE_4KB_BASE) && (address <= MM_IMAGE_4KB_END))
            {
                return EPageType.Image4KB;
            }

            if ((address >= MM_PHYSICAL_64KB_BASE) && (address <= MM_PHYSICAL_64KB_END))
            {
                return EPageType.Physical64KB;
            }
            
            if ((address >= MM_PHYSICAL_16MB_BASE) && (address <= MM_PHYSICAL_16MB_END))
            {
                return EPageType.Physical16MB;
            }

            return EPageType.Physical4KB;            
        }

        /// <summary>
        /// Get the actual byte width for the page an address is in.
        /// </summary>
        /// <param name="address">Address for which to get the page size</param>
        /// <returns>The number in bytes of the page an address is in</returns>
        public static uint GetTlbPageSize(uint address)
        {
            return PageSizes[(int)GetTlbPageType(address)];
        }
    }
}
