var outside = "outside";
