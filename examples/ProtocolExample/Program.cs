// Example of the NBP handler: placeholder.
return 0;
