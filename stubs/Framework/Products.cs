// Stand-in for the maker's licensing and logging libraries (KeyLibrary): the product ids the program names.
namespace KeyLibrary;

public enum Products
{
    PRODUCT_SCHEMA_CHECKER,
    PRODUCT_DELAY_ANALYZER,
    PRODUCT_SCHEMA_CHECKER_P6,
    APSchedulerExtensions,
    LORVEVEL,
}
