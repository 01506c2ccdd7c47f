var plain = "plain";
