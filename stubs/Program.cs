// Stand-in server: placeholder until the stand-ins are written.
return 0;
